/*
 * Modal dialog that asks for the identity value of a child node about to be created, and can
 * optionally produce a numbered series of such values. InitHelper reads the identity path from the
 * child's schema and classifies the identity as string, integer, hex, enumeration or reference. It
 * then shows the matching input: a text box, a combo of enumeration values, or a list of anchor
 * nodes. It also limits how many copies can be requested. Every edit refreshes a three-item
 * preview through a silent GenerateIdentitys call. OK runs the same generator for the full count
 * with error messages, and only a successful run fills identityText, which Identity exposes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Xml.Schema;
using Lanlara.LogRoute;
using Lanlara.ResourceLibrary;

namespace Lanlara.Xml.UI
{
    /// <summary>
    /// Диалог ввода идентификатора
    /// </summary>
    public class IdentityValueDialog : LocalizableDialog
    {
        Nevron.UI.WinForm.Controls.NButton buttonCancel;
        Nevron.UI.WinForm.Controls.NButton buttonOK;

        Label prompt;

        /// <summary>
        /// Free-text input; its IsPromptShowing flag tells placeholder text apart from real input,
        /// and several length calculations depend on that flag.
        /// </summary>
        TextBoxWithPrompt identity;
        /// <summary>
        /// Replaces the text box, in the same bounds, when the identity's simple type carries
        /// enumeration facets.
        /// </summary>
        Nevron.UI.WinForm.Controls.NComboBox identityCombo;

        /// <summary>
        /// Holds the copy count, step, length settings and preview; InitHelper hides it when copies
        /// are not offered.
        /// </summary>
        Nevron.UI.WinForm.Controls.NGroupBox duplicateGroupBox;
        Label stepLabel;
        Label commonLengthLabel;
        Nevron.UI.WinForm.Controls.NNumericUpDown commonLengthNumericUpDown;
        Nevron.UI.WinForm.Controls.NNumericUpDown stepNumericUpDown;
        Nevron.UI.WinForm.Controls.NNumericUpDown numberOfCopiesNumericUpDown;
        Nevron.UI.WinForm.Controls.NCheckBox stringAsIntCheckBox;
        Label incrementLengthLabel;
        Nevron.UI.WinForm.Controls.NNumericUpDown incrementLengthNumericUpDown;
        Label numberOfCopiesLabel;
        Label maxLengthLabel;
        protected Nevron.UI.WinForm.Controls.NDecorator NDecorator1;
        /// <summary>
        /// Replaces the text box for Reference identities and lists the candidate anchor nodes.
        /// </summary>
        IdentityAnchorReferencesControl anchorReferences;

        private string identityCaption;
        /// <summary>
        /// Segments of the Lanlara:Identity schema attribute, used both to find the identity's
        /// schema child and to search existing siblings for duplicates.
        /// </summary>
        private string[] identityPath;
        /// <summary>
        /// Parent node that the new children go under; duplicate checks and database keys are taken
        /// from it.
        /// </summary>
        protected XmlNodeCM collection;
        private XmlSchemaElement schema;
        /// <summary>
        /// Schema element of the identity value itself; type classification, facets, editor and
        /// reference attributes are all read from it.
        /// </summary>
        private XmlSchemaElement identitySchema;
        private Nevron.UI.WinForm.Controls.NButton editorCallButton;
        private Label previewLabel;
        private Nevron.UI.WinForm.Controls.NTextBox previewTextBox;
        /// <summary>
        /// Defaults to the text box's own MaxLength and is narrowed by the first max-type facet
        /// found in SetMaxLengthForInputBox.
        /// </summary>
        private int identityMaxLength;
        private int identityMinLength;
        /// <summary>
        /// Chosen once by GetIdentityType; generation, layout and enabling rules branch on it.
        /// </summary>
        enum IdentityType { String, Int, Hex, Enum, Reference}
        IdentityType identityType;
        /// <summary>
        /// Filled only by a successful OK, so Identity stays empty after Cancel or after a failed
        /// attempt.
        /// </summary>
        private List<string> identityText = new List<string>();
        /// <summary>
        /// Candidate anchor nodes for a Reference identity; GenerateIdentitys walks forward through
        /// siblings starting from the one that matches the input.
        /// </summary>
        List<XmlNodeCM> dictNodes = null;
        private XmlSchemaElement dictNodeSchema;
        private bool checkMaxCopiesCount;
        /// <summary>
        /// Cap on the number of copies when the parent is not a main dictionary and the count check
        /// was requested.
        /// </summary>
        private const int maxCopies = 1000;
        /// <summary>
        /// Set only by the constructor that receives a document; database uniqueness checks and
        /// GetNodesCount read it, so the other constructors leave those paths without a document.
        /// </summary>
        private readonly XmlWithSchemaDocument document;

        /// <summary>
        /// Инициализация объекта
        /// </summary>
        public IdentityValueDialog(string operation, XmlNodeCM parent, XmlSchemaElement schemaOfCreatingChild, bool showCount, bool checkMaxCount = false)
        {
            // The reference root is the parent of the node's dictionary, or null when the node has
            // no dictionary.
            var dictionary = XmlWithSchemaDocument.GetDictionaryForNode(parent);
            InitHelper(operation, parent, schemaOfCreatingChild, dictionary != null ? dictionary.ParentNode : null, showCount, checkMaxCount);
        }

        /// <summary>
        /// Инициализация объекта
        /// </summary>
        public IdentityValueDialog(string operation, XmlNodeCM parent, XmlSchemaElement schemaOfCreatingChild, XmlWithSchemaDocument doc, bool showCount, bool checkMaxCount = false)
        {
            var dictionary = XmlWithSchemaDocument.GetDictionaryForNode(parent);
            // Assigned before InitHelper because InitHelper may call GetNodesCount, which reads
            // the document.
            this.document = doc;
            InitHelper(operation, parent, schemaOfCreatingChild, dictionary != null ? dictionary.ParentNode : null, showCount, checkMaxCount);
        }

        /// <summary>
        /// Takes the reference root directly and leaves the document null, so no database
        /// uniqueness check takes place.
        /// </summary>
        public IdentityValueDialog(string operation, XmlNodeCM parent, XmlSchemaElement schemaOfCreatingChild, XmlNodeCM documentRoot, bool showCount, bool checkMaxCount = false)
        {
            InitHelper(operation, parent, schemaOfCreatingChild, documentRoot, showCount, checkMaxCount);
        }

        /// <summary>
        /// Shared setup for all constructors. The identity schema and type must be resolved before
        /// the controls are built, because SetMaxLengthForInputBox and the layout branches below
        /// switch on identityType.
        /// </summary>
        private void InitHelper(string operation, XmlNodeCM parent, XmlSchemaElement schemaOfCreatingChild, XmlNodeCM documentRoot, bool showCount, bool checkMaxCount = false)
        {
            // The attribute value is split without a null check, so the child schema is expected
            // to carry Lanlara:Identity; either slash separates path segments.
            identityPath = XmlWithSchemaDocument.GetSchemaAttribute(schemaOfCreatingChild, "Lanlara:Identity").Split(new char[] { '\\', '/' });
            identitySchema = XmlWithSchemaDocument.GetSchemaChild(schemaOfCreatingChild, identityPath);
            identityType = GetIdentityType();
            checkMaxCopiesCount = checkMaxCount;

            InitializeComponent();

            this.Localize();

            this.Icon = ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.добавить элемент.ico", new Size(16, 16));

            string prompt = XmlWithSchemaDocument.GetSchemaAttribute(schemaOfCreatingChild, "Lanlara:IdentityPrompt");

            this.collection = parent;
            this.schema = schemaOfCreatingChild;

            this.Text = operation + ": " + XmlWithSchemaDocument.GetCaption(schemaOfCreatingChild);
            identityCaption = XmlWithSchemaDocument.GetCaption(identitySchema);
            // A Lanlara:IdentityPrompt attribute overrides the default message formatted with the
            // identity caption; the same text becomes the text box placeholder below.
            this.prompt.Text = string.IsNullOrEmpty(prompt) ? string.Format(Messages.Get("DialogEnterIdentityName"), identityCaption) : prompt;

            // The label stays hidden while the text box shows the prompt as its placeholder; the
            // enumeration branch turns it back on.
            this.prompt.Visible = false;
            this.identity.Text = "";
            this.identity.Prompt = string.IsNullOrEmpty(prompt) ? string.Format(Messages.Get("DialogEnterIdentityName"), identityCaption) : prompt;
            // Subscribed after the text is cleared, so the initial clear does not run the length
            // and preview logic.
            identity.TextChanged += new EventHandler(identity_TextChanged);

            // With an external editor configured, the text box is read-only and its value arrives
            // only through editorCallButton.
            if (XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:Editor") != null)
            {
                identity.ReadOnly = true;
                editorCallButton.Visible = true;
                maxLengthLabel.Visible = false;
            }

            SetMaxLengthForInputBox();


            identity.Select();
            // Each enumeration facet becomes a combo item. selectedIndex records the Items.Count
            // before the Add, which is the index the default value will get. For facets A, B, C
            // with default B it becomes 1.
            XmlSchemaSimpleType ss = XmlWithSchemaDocument.CheckSchemaSimpleType(identitySchema);
            if (ss != null)
            {
                XmlSchemaSimpleTypeRestriction sstr = ss.Content as XmlSchemaSimpleTypeRestriction;
                if (sstr != null)
                {
                    int selectedIndex = -1;
                    for (int i = 0; i < sstr.Facets.Count; i++)
                    {
                        if (sstr.Facets[i] is XmlSchemaEnumerationFacet && sstr.Facets[i] as XmlSchemaEnumerationFacet != null)
                        {
                            if (!string.IsNullOrEmpty(identitySchema.DefaultValue) && identitySchema.DefaultValue.Equals((sstr.Facets[i] as XmlSchemaEnumerationFacet).Value))
                            {
                                selectedIndex = identityCombo.Items.Count;
                            }
                            identityCombo.Items.Add(XmlWithSchemaDocument.GetEnumerationValue(sstr.Facets[i] as XmlSchemaEnumerationFacet));
                        }
                    }

                    // The combo takes the text box's bounds and focus. The prompt label becomes
                    // visible since the placeholder text box is hidden.
                    if (identityCombo.Items.Count > 0)
                    {
                        identityCombo.Visible = true;
                        this.identity.Visible = false;
                        this.editorCallButton.Visible = false;
                        this.prompt.Visible = true;
                        this.maxLengthLabel.Visible = false;

                        identityCombo.Bounds = identity.Bounds;

                        if (selectedIndex >= 0)
                        {
                            identityCombo.SelectedIndex = selectedIndex;
                        }

                        identityCombo.Select();
                    }
                }
            }

            // Reference candidates are collected from the document root by the Lanlara:AnchorRef
            // path. The list is shown only if a schema root exists, and its item schema is
            // resolved from the root's first item along the same path.
            if (identityType == IdentityType.Reference)
            {
                string path = XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:AnchorRef");
                dictNodes = XmlWithSchemaDocument.GetNodes(documentRoot, path);

                var schemaRoot = XmlWithSchemaDocument.GetSchemaRoot(schemaOfCreatingChild);
                if (schemaRoot != null)
                {
                    anchorReferences.Visible = true;
                    this.identity.Visible = false;
                    this.maxLengthLabel.Visible = false;
                    this.identityCombo.Visible = false;

                    dictNodeSchema = XmlWithSchemaDocument.GetSchemaChild((XmlSchemaElement)schemaRoot.Items[0], path);
                    anchorReferences.Fill(dictNodes, dictNodeSchema);
                }
            }

            duplicateGroupBox.Visible = showCount;
            numberOfCopiesNumericUpDown.Value = 1;

            // For a main dictionary the copy limit is the licence remainder capped at 1000. For
            // example, MaxNodes 500 with 480 existing gives 20, and 480 or more gives 0, which the
            // Load handler turns into an error and a cancel. Without checkMaxCount the designer's
            // maximum stays in force.
            if (checkMaxCopiesCount)
            {
                //ограничение на кол-во записей в справочнике
                var parentSchema = XmlWithSchemaDocument.GetSchemaParent(schema);
                if (parentSchema != null && XmlWithSchemaDocument.GetSchemaAttribute(parentSchema, "Lanlara:MainDictionary", false))
                {
                    var count = GetNodesCount(parent);
                    if (count < License.MaxNodes)
                    {
                        var numOnLicense = License.MaxNodes - count;
                        numberOfCopiesNumericUpDown.Maximum = numOnLicense > 1 * 1000 ? 1 * 1000 : numOnLicense;
                    }
                    else
                    {
                        numberOfCopiesNumericUpDown.Maximum = 0;
                    }
                }
                else
                {
                    numberOfCopiesNumericUpDown.Maximum = 1 * maxCopies;
                }
            }

            // Reference identities have no step or length settings, so the preview moves up to the
            // step row. The group shrinks by the freed space and the anchor list grows by the same
            // amount. With the designer layout, diff is 187 − 41 − 16 = 130.
            if (identityType == IdentityType.Reference)
            {
                int diff = previewTextBox.Top - stepNumericUpDown.Top - 16;
                // The preview is anchored to both edges of the group, so shrinking the group also
                // shrinks it; its height is saved here and restored after the move.
                int previewHeight = previewTextBox.Height;
                duplicateGroupBox.Height -= diff;
                duplicateGroupBox.Top += diff;

                previewLabel.Top = stepNumericUpDown.Top;
                previewTextBox.Top = stepNumericUpDown.Top + previewLabel.Height;
                previewTextBox.Height = previewHeight;

                anchorReferences.Height += diff;

                commonLengthNumericUpDown.Visible = false;
                commonLengthLabel.Visible = false;
                stepNumericUpDown.Visible = false;
                stepLabel.Visible = false;
                incrementLengthNumericUpDown.Visible = false;
                incrementLengthLabel.Visible = false;
                stringAsIntCheckBox.Visible = false;
            }

            // Without copy controls the form and its minimum size both shrink by the group's
            // height, 238 pixels with the designer layout.
            if (!showCount)
            {
                MinimumSize = new Size(MinimumSize.Width, Height - duplicateGroupBox.Height);
                Height -= duplicateGroupBox.Height;
            }
        }

        /// <summary>
        /// Инициализация компонентов диалога
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonCancel = new Nevron.UI.WinForm.Controls.NButton();
            this.buttonOK = new Nevron.UI.WinForm.Controls.NButton();
            this.prompt = new System.Windows.Forms.Label();
            this.identity = new TextBoxWithPrompt();
            this.identityCombo = new Nevron.UI.WinForm.Controls.NComboBox();
            this.numberOfCopiesLabel = new System.Windows.Forms.Label();
            this.duplicateGroupBox = new Nevron.UI.WinForm.Controls.NGroupBox();
            this.previewLabel = new System.Windows.Forms.Label();
            this.previewTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.incrementLengthLabel = new System.Windows.Forms.Label();
            this.incrementLengthNumericUpDown = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.stringAsIntCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
            this.commonLengthNumericUpDown = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.stepNumericUpDown = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.numberOfCopiesNumericUpDown = new Nevron.UI.WinForm.Controls.NNumericUpDown();
            this.commonLengthLabel = new System.Windows.Forms.Label();
            this.stepLabel = new System.Windows.Forms.Label();
            this.maxLengthLabel = new System.Windows.Forms.Label();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.editorCallButton = new Nevron.UI.WinForm.Controls.NButton();
            this.anchorReferences = new Lanlara.Xml.UI.IdentityAnchorReferencesControl();
            this.duplicateGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.incrementLengthNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.commonLengthNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.stepNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numberOfCopiesNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(210, 352);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(72, 23);
            this.buttonCancel.TabIndex = 7;
            this.buttonCancel.Text = "%DialogCancel%";
            this.buttonCancel.UseVisualStyleBackColor = false;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.Location = new System.Drawing.Point(132, 352);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(72, 23);
            this.buttonOK.TabIndex = 6;
            this.buttonOK.Text = "%DialogOk%";
            this.buttonOK.UseVisualStyleBackColor = false;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // prompt
            // 
            this.prompt.BackColor = System.Drawing.Color.Transparent;
            this.prompt.Location = new System.Drawing.Point(7, 4);
            this.prompt.Name = "prompt";
            this.prompt.Size = new System.Drawing.Size(272, 16);
            this.prompt.TabIndex = 0;
            this.prompt.Text = "Label";
            // 
            // identity
            // 
            this.identity.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.identity.CustomCopyPasteKeyHandle = false;
            this.identity.Location = new System.Drawing.Point(7, 23);
            this.identity.Name = "identity";
            this.identity.Prompt = "";
            this.identity.Size = new System.Drawing.Size(257, 18);
            this.identity.TabIndex = 1;
            this.identity.TrimWhenPaste = false;
            this.identity.DelayedChangedEventTimeout = 500;
            this.identity.EnableDelayedChangedEvent = false;
            this.identity.KeyDown += new System.Windows.Forms.KeyEventHandler(this.identity_KeyDown);
            // 
            // identityCombo
            // 
            this.identityCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.identityCombo.DropDownWidth = 272;
            this.identityCombo.Location = new System.Drawing.Point(7, 49);
            this.identityCombo.Name = "identityCombo";
            this.identityCombo.Size = new System.Drawing.Size(272, 20);
            this.identityCombo.TabIndex = 3;
            this.identityCombo.Visible = false;
            this.identityCombo.SelectedIndexChanged += new System.EventHandler(this.identityCombo_SelectedIndexChanged);
            // 
            // numberOfCopiesLabel
            // 
            this.numberOfCopiesLabel.Location = new System.Drawing.Point(13, 15);
            this.numberOfCopiesLabel.Name = "numberOfCopiesLabel";
            this.numberOfCopiesLabel.Size = new System.Drawing.Size(118, 16);
            this.numberOfCopiesLabel.TabIndex = 0;
            this.numberOfCopiesLabel.Text = "%NumberOfCopies%";
            // 
            // duplicateGroupBox
            // 
            this.duplicateGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.duplicateGroupBox.BackColor = System.Drawing.Color.Transparent;
            this.duplicateGroupBox.Controls.Add(this.previewLabel);
            this.duplicateGroupBox.Controls.Add(this.previewTextBox);
            this.duplicateGroupBox.Controls.Add(this.incrementLengthLabel);
            this.duplicateGroupBox.Controls.Add(this.incrementLengthNumericUpDown);
            this.duplicateGroupBox.Controls.Add(this.stringAsIntCheckBox);
            this.duplicateGroupBox.Controls.Add(this.commonLengthNumericUpDown);
            this.duplicateGroupBox.Controls.Add(this.stepNumericUpDown);
            this.duplicateGroupBox.Controls.Add(this.numberOfCopiesNumericUpDown);
            this.duplicateGroupBox.Controls.Add(this.commonLengthLabel);
            this.duplicateGroupBox.Controls.Add(this.stepLabel);
            this.duplicateGroupBox.Controls.Add(this.numberOfCopiesLabel);
            this.duplicateGroupBox.Location = new System.Drawing.Point(12, 108);
            this.duplicateGroupBox.Name = "duplicateGroupBox";
            this.duplicateGroupBox.Size = new System.Drawing.Size(270, 238);
            this.duplicateGroupBox.TabIndex = 5;
            this.duplicateGroupBox.TabStop = false;
            // 
            // previewLabel
            // 
            this.previewLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.previewLabel.AutoSize = true;
            this.previewLabel.Location = new System.Drawing.Point(16, 169);
            this.previewLabel.Name = "previewLabel";
            this.previewLabel.Size = new System.Drawing.Size(61, 13);
            this.previewLabel.TabIndex = 9;
            this.previewLabel.Text = "%Preview%";
            // 
            // previewTextBox
            // 
            this.previewTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.previewTextBox.Location = new System.Drawing.Point(16, 187);
            this.previewTextBox.Multiline = true;
            this.previewTextBox.Name = "previewTextBox";
            this.previewTextBox.ReadOnly = true;
            this.previewTextBox.Size = new System.Drawing.Size(245, 45);
            this.previewTextBox.TabIndex = 10;
            // 
            // incrementLengthLabel
            // 
            this.incrementLengthLabel.Location = new System.Drawing.Point(16, 94);
            this.incrementLengthLabel.Name = "incrementLengthLabel";
            this.incrementLengthLabel.Size = new System.Drawing.Size(115, 16);
            this.incrementLengthLabel.TabIndex = 6;
            this.incrementLengthLabel.Text = "%IncrementLength%";
            // 
            // incrementLengthNumericUpDown
            // 
            this.incrementLengthNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.incrementLengthNumericUpDown.Enabled = false;
            this.incrementLengthNumericUpDown.Location = new System.Drawing.Point(189, 94);
            this.incrementLengthNumericUpDown.Maximum = new decimal(new int[] {
            15,
            0,
            0,
            0});
            this.incrementLengthNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.incrementLengthNumericUpDown.Name = "incrementLengthNumericUpDown";
            this.incrementLengthNumericUpDown.Size = new System.Drawing.Size(72, 20);
            this.incrementLengthNumericUpDown.TabIndex = 7;
            this.incrementLengthNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.incrementLengthNumericUpDown.ValueChanged += new System.EventHandler(this.incrementLengthNumericUpDown_ValueChanged);
            // 
            // stringAsIntCheckBox
            // 
            this.stringAsIntCheckBox.ButtonProperties.BorderOffset = 2;
            this.stringAsIntCheckBox.Enabled = false;
            this.stringAsIntCheckBox.Location = new System.Drawing.Point(16, 123);
            this.stringAsIntCheckBox.Name = "stringAsIntCheckBox";
            this.stringAsIntCheckBox.Size = new System.Drawing.Size(245, 16);
            this.stringAsIntCheckBox.TabIndex = 8;
            this.stringAsIntCheckBox.Text = "%StringAsInt%";
            this.stringAsIntCheckBox.CheckedChanged += new System.EventHandler(this.stringAsIntCheckBox_CheckedChanged);
            // 
            // commonLengthNumericUpDown
            // 
            this.commonLengthNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.commonLengthNumericUpDown.Enabled = false;
            this.commonLengthNumericUpDown.Location = new System.Drawing.Point(189, 67);
            this.commonLengthNumericUpDown.Maximum = new decimal(new int[] {
            999999999,
            0,
            0,
            0});
            this.commonLengthNumericUpDown.Name = "commonLengthNumericUpDown";
            this.commonLengthNumericUpDown.Size = new System.Drawing.Size(72, 20);
            this.commonLengthNumericUpDown.TabIndex = 5;
            this.commonLengthNumericUpDown.ValueChanged += new System.EventHandler(this.commonLengthNumericUpDown_ValueChanged);
            // 
            // stepNumericUpDown
            // 
            this.stepNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.stepNumericUpDown.Enabled = false;
            this.stepNumericUpDown.Location = new System.Drawing.Point(189, 41);
            this.stepNumericUpDown.Maximum = new decimal(new int[] {
            999999999,
            0,
            0,
            0});
            this.stepNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.stepNumericUpDown.Name = "stepNumericUpDown";
            this.stepNumericUpDown.Size = new System.Drawing.Size(72, 20);
            this.stepNumericUpDown.TabIndex = 3;
            this.stepNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.stepNumericUpDown.ValueChanged += new System.EventHandler(this.stepNumericUpDown_ValueChanged);
            // 
            // numberOfCopiesNumericUpDown
            // 
            this.numberOfCopiesNumericUpDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.numberOfCopiesNumericUpDown.Location = new System.Drawing.Point(189, 15);
            this.numberOfCopiesNumericUpDown.Maximum = new decimal(new int[] {
            999999999,
            0,
            0,
            0});
            this.numberOfCopiesNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numberOfCopiesNumericUpDown.Name = "numberOfCopiesNumericUpDown";
            this.numberOfCopiesNumericUpDown.Size = new System.Drawing.Size(72, 20);
            this.numberOfCopiesNumericUpDown.TabIndex = 1;
            this.numberOfCopiesNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numberOfCopiesNumericUpDown.EditTextChanged += new System.EventHandler(this.numberOfCopiesNumericUpDown_ValueChanged);
            this.numberOfCopiesNumericUpDown.ValueChanged += new System.EventHandler(this.numberOfCopiesNumericUpDown_ValueChanged);
            // 
            // commonLengthLabel
            // 
            this.commonLengthLabel.Location = new System.Drawing.Point(13, 67);
            this.commonLengthLabel.Name = "commonLengthLabel";
            this.commonLengthLabel.Size = new System.Drawing.Size(111, 16);
            this.commonLengthLabel.TabIndex = 4;
            this.commonLengthLabel.Text = "%CommonLength%";
            // 
            // stepLabel
            // 
            this.stepLabel.Location = new System.Drawing.Point(13, 41);
            this.stepLabel.Name = "stepLabel";
            this.stepLabel.Size = new System.Drawing.Size(54, 16);
            this.stepLabel.TabIndex = 2;
            this.stepLabel.Text = "%Step%";
            // 
            // maxLengthLabel
            // 
            this.maxLengthLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.maxLengthLabel.BackColor = System.Drawing.Color.Transparent;
            this.maxLengthLabel.Location = new System.Drawing.Point(89, 44);
            this.maxLengthLabel.Name = "maxLengthLabel";
            this.maxLengthLabel.Size = new System.Drawing.Size(193, 32);
            this.maxLengthLabel.TabIndex = 4;
            this.maxLengthLabel.Text = "Label";
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.editorCallButton);
            this.NDecorator1.Controls.Add(this.duplicateGroupBox);
            this.NDecorator1.Controls.Add(this.maxLengthLabel);
            this.NDecorator1.Controls.Add(this.buttonOK);
            this.NDecorator1.Controls.Add(this.buttonCancel);
            this.NDecorator1.Controls.Add(this.identityCombo);
            this.NDecorator1.Controls.Add(this.prompt);
            this.NDecorator1.Controls.Add(this.identity);
            this.NDecorator1.Controls.Add(this.anchorReferences);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(294, 387);
            this.NDecorator1.TabIndex = 0;
            // 
            // editorCallButton
            // 
            this.editorCallButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.editorCallButton.Location = new System.Drawing.Point(267, 20);
            this.editorCallButton.Name = "editorCallButton";
            this.editorCallButton.Size = new System.Drawing.Size(23, 23);
            this.editorCallButton.TabIndex = 2;
            this.editorCallButton.Text = "...";
            this.editorCallButton.UseVisualStyleBackColor = false;
            this.editorCallButton.Visible = false;
            this.editorCallButton.Click += new System.EventHandler(this.editorCallButton_Click);
            // 
            // anchorReferences
            // 
            this.anchorReferences.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.anchorReferences.BackColor = System.Drawing.Color.White;
            this.anchorReferences.CheckBoxes = false;
            this.anchorReferences.CloseAfterSelect = false;
            this.anchorReferences.Location = new System.Drawing.Point(7, 23);
            this.anchorReferences.Margin = new System.Windows.Forms.Padding(0);
            this.anchorReferences.Name = "anchorReferences";
            this.anchorReferences.Size = new System.Drawing.Size(278, 80);
            this.anchorReferences.TabIndex = 1;
            this.anchorReferences.Visible = false;
            // 
            // IdentityValueDialog
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(294, 387);
            this.Controls.Add(this.NDecorator1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(310, 425);
            this.Name = "IdentityValueDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.IdentityValueDialog_Load);
            this.Resize += new System.EventHandler(IdentityValueDialog_Resize);
            this.duplicateGroupBox.ResumeLayout(false);
            this.duplicateGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.incrementLengthNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.commonLengthNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.stepNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numberOfCopiesNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Сгенерить идентификаторы
        /// </summary>
        private List<string> GenerateIdentitys(string identityTemplate, int nOfCopies, bool silent = false)
        {
            // Returns the list of generated values, or null on the first failure, after showing
            // the error unless silent is set and focusing the text box.
            List<string> res = new List<string>();
            try
            {
                if (identityType != IdentityType.Reference)
                {
                    // Values are read even from disabled spinners, which then hold their defaults
                    // or previous values.
                    int step = Convert.ToInt32(stepNumericUpDown.Value);
                    int commonLength = Convert.ToInt32(commonLengthNumericUpDown.Value);
                    int incrementLength = Convert.ToInt32(incrementLengthNumericUpDown.Value);
                    for (int i = 0; i < nOfCopies; i++)
                    {
                        string toAdd = null;
                        string errMess = null;
                        // Integer and hex templates must first pass the schema's own validation
                        // before any arithmetic is done.
                        if (identityType == IdentityType.Int ||
                            (identityType == IdentityType.Hex && identityType != IdentityType.Enum))
                        {
                            try
                            {
                                if (XmlWithSchemaDocument.IsBadValueOfSimpleType(null, identitySchema, identityTemplate, ref errMess))
                                {
                                    if (!silent)
                                    {
                                        MessagesGUI.DisplayError(errMess);
                                    }
                                    identity.Select();
                                    return null;
                                }
                                if (identityType == IdentityType.Hex)
                                {
                                    // The template is parsed as base 16, i*step is added, and the
                                    // result is formatted as uppercase hex at least commonLength
                                    // digits wide, then left-padded to the template's length. For
                                    // example, template "0A", step 1, i = 2 gives 12, then "C",
                                    // then "0C".
                                    toAdd = (Convert.ToInt64(identityTemplate, 16) + i * step).ToString("X" + commonLength);
                                    if (toAdd.Length < identityTemplate.Length)
                                    {
                                        toAdd = toAdd.PadLeft(identityTemplate.Length, '0');
                                    }
                                }
                                else
                                {
                                    // The template is scaled by 10^(incrementLength−1), i*step is
                                    // added, and the result is written with at least commonLength
                                    // digits. For example, template 5, incrementLength 2, step 3,
                                    // commonLength 4 and i = 1 give 50 + 3 = "0053".
                                    toAdd = ((ulong)(Convert.ToInt64(identityTemplate) * Convert.ToInt64(Math.Pow(10, incrementLength - 1))) + (ulong)(i * step)).ToString("D" + commonLength);
                                }

                            }
                            catch
                            {
                                if (!silent)
                                {
                                    MessagesGUI.DisplayError(string.Format(Messages.Get("ValueCannotBeBigger"), ulong.MaxValue ));
                                }
                                identity.Select();
                                return null;
                            }
                        }
                        else if (identityType == IdentityType.String)
                        {
                            // A single copy uses the template unchanged, with no suffix.
                            if (nOfCopies == 1)
                            {
                                toAdd = identityTemplate;
                            }
                            else if (stringAsIntCheckBox.Checked)
                            {
                                try
                                {
                                    // Same scaling arithmetic as the integer branch, applied to a
                                    // string template that must parse as a number.
                                    toAdd = (Convert.ToInt64(identityTemplate) * Convert.ToInt64(Math.Pow(10, incrementLength - 1)) + i * step).ToString("D" + commonLength);
                                }
                                catch
                                {
                                    if (!silent)
                                    {
                                        MessagesGUI.DisplayError(string.Format(Messages.Get("InvalidValue"),
                                            identityCaption, identityTemplate + (i + step).ToString("D" + commonLength)));
                                    }
                                    identity.Select();
                                    return null;
                                }
                            }
                            else
                            {
                                // The suffix is i*step zero-padded to incrementLength digits. For
                                // example, "Item" with step 5 and increment length 2 gives Item00,
                                // Item05, Item10. CheckMaxCopiesForStep keeps the count low enough
                                // that the suffix stays within that width.
                                toAdd = string.Format("{0}{1}", identityTemplate, (i * step).ToString("D" + incrementLength));
                            }
                        }
                        else
                        {
                            // Copy i takes the enumeration value at the selected index plus
                            // i*step. For facets A–E, selection 1 and step 2 this gives B, D, and
                            // then fails at index 5. With no selection the index is −1, and the
                            // outer catch logs the resulting exception and returns null.
                            XmlSchemaSimpleType ss = XmlWithSchemaDocument.CheckSchemaSimpleType(identitySchema);
                            if (ss != null)
                            {
                                XmlSchemaSimpleTypeRestriction sstr = ss.Content as XmlSchemaSimpleTypeRestriction;
                                if (sstr != null)
                                {
                                    List<XmlSchemaEnumerationFacet> enumFacets = new List<XmlSchemaEnumerationFacet>();
                                    foreach (XmlSchemaFacet f in sstr.Facets)
                                    {
                                        if (f is XmlSchemaEnumerationFacet)
                                        {
                                            enumFacets.Add((XmlSchemaEnumerationFacet)f);
                                        }
                                    }
                                    if (identityCombo.SelectedIndex + i*step < enumFacets.Count)
                                    {
                                        toAdd = XmlWithSchemaDocument.GetEnumerationValue(
                                            enumFacets[identityCombo.SelectedIndex + i * step]);
                                    }
                                    else
                                    {
                                        if (!silent && sstr.Facets[sstr.Facets.Count - 1] is XmlSchemaEnumerationFacet)
                                        {
                                            MessagesGUI.DisplayError(string.Format(Messages.Get("ValueCannotBeBigger"),
                                                (sstr.Facets[sstr.Facets.Count - 1] as XmlSchemaEnumerationFacet).Value));
                                        }
                                        identity.Select();
                                        return null;
                                    }
                                }
                            }
                        }

                        if (toAdd != null)
                        {
                            // Generated values are checked against the schema only when the text
                            // box is the input; combo and list values skip this check.
                            if (identity.Visible && XmlWithSchemaDocument.IsBadValueOfSimpleType(null, identitySchema, toAdd, ref errMess))
                            {
                                if (!silent)
                                {
                                    MessagesGUI.DisplayError(errMess);
                                }
                                identity.Select();
                                return null;
                            }
                            // Rejects a value that already exists as the identity of a sibling
                            // under the same parent.
                            if (XmlWithSchemaDocument.LookForIdentity(collection, schema.Name, null, identityPath, toAdd))
                            {
                                if (!silent)
                                {
                                    MessagesGUI.DisplayError(string.Format(Messages.Get("IdentityViolationError"),
                                        identityCaption));
                                }
                                identity.Select();
                                return null;
                            }

                            // The dictionary to consult is the collection itself if it is a
                            // dictionary, otherwise its dictionary ancestor.
                            var dictCM = !XmlWithSchemaDocument.IsDictionary(collection) ? XmlWithSchemaDocument.GetDictionaryForNode(collection) : collection;

                            if (document != null && document.DBConnection != null)
                            {
                                // Database checks run only when a document with a connection
                                // exists, and only for a dictionary collection or a sub-dictionary
                                // under a non-normal dictionary. A non-empty anchor result means
                                // the identity is already stored.
                                if (XmlWithSchemaDocument.IsDictionary(collection) ||
                                    (XmlWithSchemaDocument.IsSubDictionary(document.GetSchemaElement(collection), false) &&
                                     !XmlWithSchemaDocument.IsNormalDictionary(document.GetSchemaElement(dictCM))))
                                {
                                    string key = collection.Name;

                                    CAnchor result;
                                    if (!XmlWithSchemaDocument.IsNormalDictionary(document.GetSchemaElement(dictCM)))
                                    {
                                        // XML-stored sub-dictionaries are checked by the
                                        // dictionary's name and the child schema name; otherwise
                                        // records are looked up by the collection's name.
                                        if (document.DBConnection.IsStoreAsXml)
                                        {
                                            key = dictCM.Name;
                                            result = document.CheckIdentityUniquessForSubdictionary(key, toAdd, schema.Name);
                                        }
                                        else
                                        {
                                            result = document.DBConnection.GetRecordIdByIdentity(key, toAdd);
                                        }
                                    }
                                    else
                                    {
                                        result = document.DBConnection.GetRecordIdByIdentity(key, toAdd);
                                    }

                                    if (!result.IsEmpty())
                                    {
                                        if (!silent)
                                        {
                                            MessagesGUI.DisplayError(string.Format(Messages.Get("IdentityViolationError"),
                                                identityCaption));
                                        }
                                        identity.Select();
                                        return null;
                                    }
                                }
                            }

                            res.Add(toAdd);
                        }
                    }
                }
                else
                {
                    // Finds the anchor whose display name equals the template, then takes it and
                    // its following siblings up to nOfCopies. Fewer values come back when the
                    // siblings run out, and none when nothing matches; no duplicate checks apply
                    // here.
                    XmlNodeCM refNode = null;
                    foreach (XmlNodeCM node in dictNodes)
                    {
                        if (XmlWithSchemaDocument.GetNodeUIName(node,dictNodeSchema,false) == identityTemplate)
                        {
                            refNode = node;
                            break;
                        }
                    }

                    for (int i = 0; i < nOfCopies && refNode != null; refNode = refNode.NextSibling, i++)
                    {
                        res.Add(XmlWithSchemaDocument.GetNodeUIName(refNode, dictNodeSchema, false));
                    }
                }
            }
            catch(Exception e)
            {
                Log.Write(e);
                res = null;
            }

            return res;
        }

        /// <summary>
        /// Later checks override earlier ones. The order is: string by default, integer for integer
        /// simple types, hex with SaveAsHex, enumeration when a facet exists, string again when a
        /// converter is set, and reference when both AnchorRef and ComboBoxSelection are present.
        /// On an exception, whatever was already assigned is kept.
        /// </summary>
        private IdentityType GetIdentityType()
        {
            IdentityType res = IdentityType.String;
            try
            {
                XmlSchemaSimpleType ss = XmlWithSchemaDocument.CheckSchemaSimpleType(identitySchema);
                if (ss != null && XmlWithSchemaDocument.IsIntType(ss.Datatype.ValueType))
                {
                    res = IdentityType.Int;
                }

                if (XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:SaveAsHex", false))
                {
                    res = IdentityType.Hex;
                }

                if (ss != null)
                {
                    XmlSchemaSimpleTypeRestriction sstr = ss.Content as XmlSchemaSimpleTypeRestriction;
                    if (sstr != null)
                    {
                        foreach (XmlSchemaFacet facet in sstr.Facets)
                        {
                            XmlSchemaEnumerationFacet enumerationFacet = facet as XmlSchemaEnumerationFacet;
                            if (enumerationFacet != null)
                            {
                                res = IdentityType.Enum;
                                break;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:Converter")))
                    {
                        res = IdentityType.String;
                    }
                }

                if (XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:AnchorRef") != null &&
                    XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:ComboBoxSelection") != null)
                {
                    res = IdentityType.Reference;
                }
            }
            catch
            {
            }

            return res;
        }

        /// <summary>
        /// Derives the length limits shown in maxLengthLabel and applied to the text box; it runs
        /// again on every text change.
        /// </summary>
        private void SetMaxLengthForInputBox()
        {
            try
            {
                identityMaxLength = identity.MaxLength;
                identityMinLength = 0;

                XmlSchemaSimpleType ss = XmlWithSchemaDocument.CheckSchemaSimpleType(identitySchema);
                if (ss != null)
                {
                    XmlSchemaSimpleTypeRestriction sstr = ss.Content as XmlSchemaSimpleTypeRestriction;
                    XmlSchemaSimpleTypeList sstl = ss.Content as XmlSchemaSimpleTypeList;
                    // For a list type, the facets come from the restriction on its item type.
                    if (sstl != null)
                    {
                        sstr = sstl.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                    }
                    if (sstr != null)
                    {
                        // The loop stops at the first maxExclusive, maxInclusive, maxLength or
                        // length facet. A minLength facet therefore counts only if it appears
                        // before that facet.
                        foreach (XmlSchemaFacet facet in sstr.Facets)
                        {
                            XmlSchemaMaxExclusiveFacet maxExclusiveFacet = facet as XmlSchemaMaxExclusiveFacet;
                            XmlSchemaMaxInclusiveFacet maxInclusiveFacet = facet as XmlSchemaMaxInclusiveFacet;
                            XmlSchemaMaxLengthFacet maxLengthFacet = facet as XmlSchemaMaxLengthFacet;
                            XmlSchemaLengthFacet lengthFacet = facet as XmlSchemaLengthFacet;
                            XmlSchemaMinLengthFacet minLengthFacet = facet as XmlSchemaMinLengthFacet;
                            if (maxExclusiveFacet != null)
                            {
                                identityMaxLength = Convert.ToInt32(maxExclusiveFacet.Value);
                                break;
                            }
                            if (maxInclusiveFacet != null)
                            {
                                identityMaxLength = Convert.ToInt32(maxInclusiveFacet.Value);
                                break;
                            }
                            if (maxLengthFacet != null)
                            {
                                identityMaxLength = Convert.ToInt32(maxLengthFacet.Value);
                                break;
                            }
                            if (lengthFacet != null)
                            {
                                identityMaxLength = Convert.ToInt32(lengthFacet.Value);
                                break;
                            }
                            if (minLengthFacet != null)
                            {
                                identityMinLength = Convert.ToInt32(minLengthFacet.Value);
                            }
                        }
                    }
                }

                // Integer and hex show the bound as a value limit. Enumeration and reference have
                // no case here, and their label is hidden when their own control is shown.
                switch (identityType)
                {
                    case IdentityType.Int:
                        {
                            maxLengthLabel.Text = string.Format(Messages.Get("ValueCannotBeBigger"), identityMaxLength);
                            break;
                        }
                    case IdentityType.Hex:
                        {
                            maxLengthLabel.Text = string.Format(Messages.Get("ValueCannotBeBigger"), identityMaxLength);
                            break;
                        }
                    case IdentityType.String:
                        {
                            maxLengthLabel.Text = string.Format(Messages.Get("MinMaxLengthAndCurrentLength"), identityMinLength, identityMaxLength, identity.TextLength);
                            // The schema limit is applied to the text box only once real text is
                            // present. While the placeholder shows, the box allows 32767
                            // characters and the label reports length 0.
                            if (!identity.IsPromptShowing)
                            {
                                maxLengthLabel.Text = string.Format(Messages.Get("MinMaxLengthAndCurrentLength"), identityMinLength, identityMaxLength, identity.TextLength);
                                identity.MaxLength = identityMaxLength;
                            }
                            else
                            {
                                maxLengthLabel.Text = string.Format(Messages.Get("MinMaxLengthAndCurrentLength"), identityMinLength, identityMaxLength, 0);
                                identity.MaxLength = 32767;
                            }
                            // The padded width may not be shorter than the template plus its
                            // suffix. For example, text "12" with increment length 2 forces a
                            // minimum of 4.
                            if (commonLengthNumericUpDown.Enabled && !identity.IsPromptShowing)
                            {
                                commonLengthNumericUpDown.Minimum = identity.TextLength +
                                                                   incrementLengthNumericUpDown.Value;
                            }
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }            
        }

        /// <summary>
        /// Shows up to three sample values, and only when more than one copy is requested. A null
        /// result from the silent generator leaves the preview empty.
        /// </summary>
        private void FillPreview()
        {
            this.previewTextBox.Text = "";
            if (numberOfCopiesNumericUpDown.Value > 1)
            {
                // The template is taken from whichever input control is visible, in the same order
                // buttonOK_Click uses.
                string previewText = this.identity.Visible ? identity.Text : anchorReferences.Visible ? anchorReferences.Text : this.identityCombo.Text;
                if (!string.IsNullOrEmpty(previewText))
                {
                    List<string> tempIdentityText = GenerateIdentitys(previewText, 3, true);
                    for(int i = 0; tempIdentityText != null &&  i < tempIdentityText.Count; i++)
                    {
                        this.previewTextBox.Text += tempIdentityText[i] + "\r\n";
                    }
                }
            }
        }

        /// <summary>
        /// Counts existing children of the parent, including records not currently loaded when
        /// paging is on. pageCount is the index of the last page, floored at 0.
        /// </summary>
        private int GetNodesCount(XmlNodeCM parent)
        {
            int childCount;

            var childCntExist = parent.HasChildNodes ? parent.ChildNodes.Count : 0;

            if (document.IsPagingEnabled)
            {
                var cnt = document.DBConnection.GetNumberOfRecords(parent.Name);
                // Example: 250 records with a page size of 100 give 2 + 1 − 1 = 2. Fifty loaded
                // children then give 2 × 100 + 50 = 250, and a full page gives 250 + 100 − 100 =
                // 250.
                var pageCount = cnt / document.PageNodeSize + (cnt % document.PageNodeSize > 0 ? 1 : 0) - 1;
                var pageCnt = pageCount >= 0 ? pageCount : 0;

                if (childCntExist < document.PageNodeSize)
                {
                    childCount = pageCnt * document.PageNodeSize + childCntExist;
                }
                else
                {
                    childCount = cnt + childCntExist - document.PageNodeSize;
                }
            }
            else
            {
                childCount = childCntExist;
            }

            return childCount;
        }
        #region ========= Обработчики событий кнопок и Прочее =========

        /// <summary>
        /// buttonOK has no DialogResult of its own, so the dialog closes only here, after
        /// generation succeeds; on failure it stays open for correction.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            identityText.Clear();
            // Line breaks and tabs are stripped from typed text; combo and list text are used as
            // they are.
            string identityTemplate = this.identity.Visible ? identity.Text.Replace("\r", "")
                                                              .Replace("\n", "")
                                                              .Replace("\t", "") : anchorReferences.Visible ? anchorReferences.Text : this.identityCombo.Text;
            List<string> tempIdentityText = GenerateIdentitys(identityTemplate, Convert.ToInt32(numberOfCopiesNumericUpDown.Value));
            if (tempIdentityText != null)
            {
                identityText.AddRange(tempIdentityText);
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Enter in the text box takes the same path as the OK button.
        /// </summary>
        private void identity_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                buttonOK_Click(sender, e);
            }
        }

        /// <summary>
        /// Also wired to EditTextChanged, so typing a count updates the controls before the value
        /// is committed. Step and increment length need more than one copy; the common length
        /// applies to integer, hex and reference types, or to strings treated as numbers. The count
        /// is capped before the preview is built.
        /// </summary>
        private void numberOfCopiesNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            stepNumericUpDown.Enabled = numberOfCopiesNumericUpDown.Value > 1;
            commonLengthNumericUpDown.Enabled = ((identityType != IdentityType.String && identityType != IdentityType.Enum) ||
                                                (identityType == IdentityType.String && stringAsIntCheckBox.Checked)) &&
                                               numberOfCopiesNumericUpDown.Value > 1;
            incrementLengthNumericUpDown.Enabled = identityType != IdentityType.Enum && numberOfCopiesNumericUpDown.Value > 1;
            stringAsIntCheckBox.Enabled = identityType == IdentityType.String && numberOfCopiesNumericUpDown.Value > 1;

            previewTextBox.Enabled = numberOfCopiesNumericUpDown.Value > 1;

            CheckMaxCopiesForStep();

            FillPreview();
        }

        /// <summary>
        /// For plain string suffixes, the number of copies is limited to 10^incrementLength / step.
        /// For example, increment length 2 and step 5 allow 20 copies, so a count of 30 drops to
        /// 20. When only one copy fits, the step resets to 1. A result of 0 leaves the count
        /// untouched.
        /// </summary>
        private void CheckMaxCopiesForStep()
        {
            if (identityType == IdentityType.String && !stringAsIntCheckBox.Checked)
            {
                int maxCopies = (int)((int)Math.Pow(10, (int)incrementLengthNumericUpDown.Value) / stepNumericUpDown.Value);
                if (maxCopies > 0 && numberOfCopiesNumericUpDown.Value > maxCopies)
                {
                    numberOfCopiesNumericUpDown.Value = maxCopies;
                    if (maxCopies == 1)
                    {
                        stepNumericUpDown.Value = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the limits and the current-length label, then rebuilds the preview from the
        /// new text.
        /// </summary>
        private void identity_TextChanged(object sender, EventArgs e)
        {
            SetMaxLengthForInputBox();
            switch (identityType)
            {
                case IdentityType.String:
                    {
                        maxLengthLabel.Text = string.Format(Messages.Get("MinMaxLengthAndCurrentLength"), identityMinLength, identityMaxLength, !identity.IsPromptShowing?identity.TextLength:0);
                        break;
                    }
            }
            FillPreview();
        }

        /// <summary>
        /// Builds the configured editor for a temporary element named after the identity schema,
        /// seeded with the current text. A confirmed value is written back through SetText. Nothing
        /// opens when the collection has no owner document, and exceptions are only logged.
        /// </summary>
        private void editorCallButton_Click(object sender, EventArgs e)
        {
            try
            {
                string editorName = XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:Editor");
                string paramString = XmlWithSchemaDocument.GetSchemaAttribute(identitySchema, "Lanlara:EditorParams");
                CustomDialog dialog;
                XmlNodeCM dialogSupportingNode;
                if (this.collection.OwnerDocument != null)
                {
                    dialogSupportingNode = this.collection.OwnerDocument.CreateElement(identitySchema.Name);
                    CustomDialogFactory dialogFactory = new CustomDialogFactory(editorName, paramString, null);
                    dialog = dialogFactory.CreateDialog(dialogSupportingNode, identity.Text);
                    dialogFactory.InitDialog(dialog, identity.Text, dialogSupportingNode);
                    if (dialog.DoModal())
                    {
                        identity.SetText(dialog.Value);
                    }
                }
                FillPreview();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private void stepNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            // Preview first, then the cap, which may lower the copy count for the new step.
            FillPreview();
            CheckMaxCopiesForStep();
        }

        private void commonLengthNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            FillPreview();
        }

        private void incrementLengthNumericUpDown_ValueChanged(object sender, EventArgs e)
        {
            FillPreview();
            // Keeps the common length minimum at template length plus suffix length whenever the
            // increment length changes.
            if (commonLengthNumericUpDown.Enabled && !identity.IsPromptShowing)
            {
                commonLengthNumericUpDown.Minimum = identity.TextLength + incrementLengthNumericUpDown.Value;
            }
            CheckMaxCopiesForStep();
        }

        private void stringAsIntCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Re-evaluates whether the common length applies and raises its minimum to template
            // length plus increment length when it does.
            commonLengthNumericUpDown.Enabled = (identityType != IdentityType.String && identityType != IdentityType.Enum) ||
                                                (identityType == IdentityType.String && stringAsIntCheckBox.Checked);
            if (commonLengthNumericUpDown.Enabled && !identity.IsPromptShowing)
            {
                commonLengthNumericUpDown.Minimum = identity.TextLength + incrementLengthNumericUpDown.Value;
            }
            FillPreview();
        }

        private void identityCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillPreview();
        }

        private void IdentityValueDialog_Load(object sender, EventArgs e)
        {
            // A maximum of 0 is set only by the licence check in InitHelper. The error is owned by
            // the most recently opened form, and the dialog cancels itself before the user can
            // enter anything.
            if (numberOfCopiesNumericUpDown.Maximum == 0)
            {
                MessagesGUI.DisplayError(Application.OpenForms[Application.OpenForms.Count - 1],License.IsDemoMode ?   
                    string.Format(Messages.Get("MaxElementsInDemo"),5) :
                    Messages.Get("MaxElementsInLicense"));
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }
        
        void IdentityValueDialog_Resize(object sender, EventArgs e)
        {
            // Keeps the combo's drop-down as wide as the combo after the form is resized.
            identityCombo.DropDownWidth = identityCombo.Width;
        }

        #endregion

        #region ******** Свойства ********
        /// <summary>Вернуть идентификатор</summary>
        public string[] Identity
        {
            // Returns an array copy of the accepted values; it is empty until OK succeeds.
            get { return identityText.ToArray(); }
        }
        #endregion
    }
}
