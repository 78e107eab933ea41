/*
 * Builds one labeled editor for a single wizard parameter from its schema element and a
 * description node, then keeps the XML node in step with user edits. CreateParameter picks the
 * editor kind from the schema: a custom-dialog box with a button, an enum drop-down or combo, a
 * reference chooser, a text or integer box, a date/time picker, or an array table. Initial text is
 * seeded from the schema default, then the description's defaultValue, then the node's own text,
 * so the later source wins. Edits go through handlers that write the node's inner text, refresh
 * the caption and raise ValueChanged. Visibility is decided last by combining the description's
 * visible attribute with VisibleIf conditions up the ancestor chain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using System.Xml;
using Nevron.UI.WinForm.Controls;
using Lanlara.ConfigMaster.Automation;
using Application = Lanlara.ConfigMaster.Automation.Application;

namespace Lanlara.WizardPlugin
{
    public partial class WizardParameterControl : UserControl
    {
        /// <summary>
        /// Handlers receive only the sender, which is always this WizardParameterControl, never the
        /// inner editor.
        /// </summary>
        public delegate void ValueChangedHandler(object sender);

        /// <summary>
        /// Raised by the text, date and combo handlers, by the relay from child controls, and after
        /// a confirmed custom dialog; the caption has already been recomputed when listeners run.
        /// </summary>
        public event ValueChangedHandler ValueChanged;

        /// <summary>
        /// Supplies Document, for VisibleIf checks on enumeration facets, SetInnerText and the
        /// schema path, and WriteLog, which receives exceptions caught in CreateParameter and
        /// ButtonControl_Click.
        /// </summary>
        readonly Application appl;
        /// <summary>
        /// Starts true, so a description without a visible attribute leaves visibility to the
        /// VisibleIf checks alone.
        /// </summary>
        bool descriptionVisible = true;
        public XmlNodeCM mainElementNode;
        public XmlSchemaElement mainElementSchema;

        /// <summary>
        /// The node and schema are stored before the controls are built because CreateParameter
        /// reads both. CheckAndSetVisibleIf runs last and keeps a control that the description
        /// hides hidden.
        /// </summary>
        public WizardParameterControl(Application appl, XmlNodeCM parameterDescription, XmlNodeCM parameterNode, XmlSchemaElement parameterSchema)
        {
            this.ParameterNode = parameterNode;
            this.ParameterSchema = parameterSchema;
            this.appl = appl;
            // Creates the designer placeholder editor and the label; the ParameterControl setter
            // later removes that placeholder from Controls and puts the real editor in its place.
            InitializeComponent();
            CreateParameter(parameterDescription);
            CheckAndSetVisibleIf();
        }

        /// <summary>
        /// Every step sits in one try block, so any exception is logged and the control stays as
        /// far as it was built. With a null ParameterSchema nothing happens and the designer
        /// placeholder remains. The branches are tested in a fixed order: Editor attribute,
        /// enumeration, changeable reference, string, integer types, DateTime, then creatable
        /// parent. The first match wins, so an enum that also carries an Editor attribute gets the
        /// button editor. A schema matching no branch keeps the placeholder, but the layout,
        /// caption and default steps further down still run.
        /// </summary>
        void CreateParameter(XmlNodeCM parameterDescription)
        {
            try
            {
                if (ParameterSchema != null)
                {
                    // Each step passes null forward: without a simple type valueType is null, so
                    // only the Editor, enum, reference and creatable-parent branches can match.
                    XmlSchemaSimpleType schemaType = XmlWithSchemaDocument.CheckSchemaSimpleType(ParameterSchema);
                    XmlSchemaDatatype datatype = (schemaType == null ? null : schemaType.Datatype);
                    Type valueType = datatype == null ? null : datatype.ValueType;
                    string refTo = null;
                    // A nonzero result selects the XPath reference branch below; refTo is filled
                    // by the call.
                    int changeableReference = XmlWithSchemaDocument.IsChangeableReference(ParameterSchema, ref refTo);
                    // значения по умолчанию извлекаем
                    // сначала из WizardParameter
                    // потом из схемы параметра
                    XmlAttributeCM attr = parameterDescription.Attributes["defaultValue"];
                    // Stays null when the description has no defaultValue attribute; later it both
                    // seeds the editors and is written into an empty node at the end.
                    string defaultValue = null;
                    if (attr != null)
                        defaultValue = attr.Value;
                    // Only the array-table branch uses this value, passing it to
                    // WizardParameterArray.
                    string addParam = null;
                    attr = parameterDescription.Attributes["additionalParameter"];
                    if (attr != null)
                    {
                        addParam = attr.Value;
                    }
                    // The same Editor attribute, together with EditorParams, is read again in
                    // ButtonControl_Click to build the dialog.
                    if (!string.IsNullOrEmpty(XmlWithSchemaDocument.GetSchemaAttribute(ParameterSchema, "Lanlara:Editor", null)))
                    {
                        // Если задан тег Editor у элемента то поле ввода со кнопкой для ввода сложной структуры данных
                        WizardParameterControlWithButton parameterControlWithButton = new WizardParameterControlWithButton();
                        // Assigning through the setter moves the editor to (0, 20) under the label
                        // and hooks the tooltip on it and its direct children.
                        this.ParameterControl = parameterControlWithButton;
                        this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                        this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                        // Three overwrites in a row. For example, with schema default "5",
                        // description default "7" and empty node text the box shows "7"; node text
                        // "9" would replace it with "9".
                        if (!string.IsNullOrEmpty(ParameterSchema.DefaultValue))
                            parameterControlWithButton.TextBoxControl.Text = ParameterSchema.DefaultValue;
                        if (!string.IsNullOrEmpty(defaultValue))
                            parameterControlWithButton.TextBoxControl.Text = defaultValue;
                        if (!string.IsNullOrEmpty(ParameterNode.InnerText))
                            parameterControlWithButton.TextBoxControl.Text = ParameterNode.InnerText;
                        // Wired only after seeding, so filling the box does not write to the node
                        // or raise ValueChanged. Later dialog results set this text box and arrive
                        // here as well.
                        parameterControlWithButton.TextBoxControl.TextChanged += new EventHandler(ParameterControl_TextChanged);
                        parameterControlWithButton.ButtonControl.Click += new EventHandler(ButtonControl_Click);
                    }
                    else if (XmlWithSchemaDocument.IsEnum(ParameterSchema))
                    {
                        // Выбор из предопределённого набора значений
                        if(XmlWithSchemaDocument.GetSchemaAttribute(ParameterSchema, "Lanlara:ChoiceDropDown", false))
                        {
                            // The drop-down sits inside a resizable container, and its Top, Left
                            // and Right anchors let it stretch when the width attribute widens the
                            // container.
                            WizardParameterResizableControl resizableControl = new WizardParameterResizableControl();
                            ChoiceDropDownControl comboBox = new ChoiceDropDownControl(ParameterNode, ParameterSchema, false);
                            comboBox.Anchor = ((System.Windows.Forms.AnchorStyles)
                                ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
                            resizableControl.ParameterControl = comboBox;
                            comboBox.ValueChanged += new ChoiceDropDownControl.ValueChangedHandler(control_ValueChanged);
                            this.ParameterControl = resizableControl;
                            this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                            this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                        }
                        else
                        {
                            Nevron.UI.WinForm.Controls.NComboBox comboBox = new NComboBox();
                            comboBox.ListProperties.ColumnOnLeft = false;
                            this.ParameterControl = comboBox;
                            this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                            this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                            // Without a restriction content the combo stays empty.
                            XmlSchemaSimpleTypeRestriction restriction = schemaType == null ? null : schemaType.Content as XmlSchemaSimpleTypeRestriction;
                            if (restriction != null)
                            {
                                // Counts only the items actually added, so it matches combo
                                // positions. For example, if the first facet fails its VisibleIf
                                // and the next two pass, the second facet is at index 0 and the
                                // third at index 1.
                                int index = 0;
                                foreach (XmlSchemaObject facet in restriction.Facets)
                                {
                                    // The cast expects every facet to be an XmlSchemaFacet; facets
                                    // other than enumeration fail the as-check and add nothing.
                                    XmlSchemaFacet schemaFacet = (XmlSchemaFacet)facet;
                                    XmlSchemaEnumerationFacet enumFacet = schemaFacet as XmlSchemaEnumerationFacet;
                                    if (null != enumFacet)
                                    {
                                        // The first Lanlara:VisibleIf among the facet's unhandled
                                        // attributes is used; if there is none, null goes to
                                        // CheckVisibleIf.
                                        string visibleIfAttribute = null;
                                        if (enumFacet.UnhandledAttributes != null)
                                        {
                                            foreach (System.Xml.XmlAttribute attribute in enumFacet.UnhandledAttributes)
                                            {
                                                if (attribute.Name == "Lanlara:VisibleIf")
                                                {
                                                    visibleIfAttribute = attribute.Value;
                                                    break;
                                                }
                                            }
                                        }
                                        // Only facets passing the document's check become items,
                                        // so the list can vary with the current state of the
                                        // document.
                                        if (appl.Document.CheckVisibleIf(ParameterNode, visibleIfAttribute))
                                        {
                                            comboBox.Items.Add(XmlWithSchemaDocument.GetEnumerationValue(enumFacet));
                                            // The schema default is selected only while the node
                                            // holds no text, so the node's own value is kept.
                                            if (string.IsNullOrEmpty(ParameterNode.InnerText) && !string.IsNullOrEmpty(ParameterSchema.DefaultValue) && ParameterSchema.DefaultValue == enumFacet.Value)
                                            {
                                                comboBox.SelectedIndex = index;
                                            }
                                            else if (ParameterNode.InnerText == XmlWithSchemaDocument.GetEnumerationValue(enumFacet))
                                            {
                                                comboBox.SelectedIndex = index;
                                            }
                                            index++;
                                        }
                                    }
                                }
                            }
                            // Attached after the preset selection, so building the list does not
                            // write back or raise ValueChanged.
                            comboBox.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);
                        }
                    }
                    else if (changeableReference != 0)
                    {
                        // Выбор из области действия XPath
                        WizardParameterReference parameterReference = new WizardParameterReference(appl, ParameterNode, ParameterSchema);
                        this.ParameterControl = parameterReference;
                        this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                        this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                        // The reference control writes its own value; this relay only refreshes
                        // the caption and notifies listeners.
                        parameterReference.ValueChanged += new WizardParameterReference.ValueChangedHandler(control_ValueChanged);
                    }
                    else if (valueType == typeof(string))
                    {
                        Nevron.UI.WinForm.Controls.NTextBox parameterTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
                        this.ParameterControl = parameterTextBox;
                        this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                        this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                        if (!string.IsNullOrEmpty(ParameterSchema.DefaultValue))
                            parameterTextBox.Text = ParameterSchema.DefaultValue;
                        if (!string.IsNullOrEmpty(defaultValue))
                            parameterTextBox.Text = defaultValue;
                        if (!string.IsNullOrEmpty(ParameterNode.InnerText))
                            parameterTextBox.Text = ParameterNode.InnerText;
                        // The box's MaxLength comes from the schema's length limits before the
                        // change handler is attached.
                        SetMaxLengthForInputBox(parameterTextBox, ParameterSchema);
                        parameterTextBox.TextChanged += new EventHandler(ParameterControl_TextChanged);
                    }
                    else if (valueType == typeof(int) || valueType == typeof(uint) || valueType == typeof(long) || valueType == typeof(ulong))
                    {
                        Nevron.UI.WinForm.Controls.NTextBox parameterTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
                        this.ParameterControl = parameterTextBox;
                        this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                        this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                        if (!string.IsNullOrEmpty(ParameterSchema.DefaultValue))
                            parameterTextBox.Text = ParameterSchema.DefaultValue;
                        if (!string.IsNullOrEmpty(defaultValue))
                            parameterTextBox.Text = defaultValue;
                        if (!string.IsNullOrEmpty(ParameterNode.InnerText))
                            parameterTextBox.Text = ParameterNode.InnerText;
                        // Integer mode limits what can be typed; seeding above has already put in
                        // whatever text the sources held.
                        parameterTextBox.InputMode = TextBoxInputMode.Integer;
                        parameterTextBox.TextChanged += new EventHandler(ParameterControl_TextChanged);
                    }
                    else if (valueType == typeof(DateTime))
                    {
                        // The inline SchemaType is preferred, otherwise the resolved element type.
                        // Type codes other than Time, Date and DateTime match no case, and the
                        // placeholder stays.
                        XmlTypeCode typeCode = ParameterSchema.SchemaType == null ? ParameterSchema.ElementSchemaType.TypeCode : ParameterSchema.SchemaType.TypeCode;
                        switch (typeCode)
                        {
                            case XmlTypeCode.Time:
                                Nevron.UI.WinForm.Controls.NDateTimePicker timePicker = new Nevron.UI.WinForm.Controls.NDateTimePicker();
                                try
                                {
                                    // A failed parse leaves tempTime at default(DateTime), which
                                    // is still assigned. An exception from any assignment leaves
                                    // the block, and the picker keeps the last value it accepted.
                                    DateTime tempTime;
                                    if (!string.IsNullOrEmpty(ParameterSchema.DefaultValue))
                                    {
                                        DateTime.TryParse(ParameterSchema.DefaultValue, out tempTime);
                                        timePicker.Value = tempTime;
                                    }
                                    if (!string.IsNullOrEmpty(defaultValue))
                                    {
                                        DateTime.TryParse(defaultValue, out tempTime);
                                        timePicker.Value = tempTime;
                                    }
                                    if (!string.IsNullOrEmpty(ParameterNode.InnerText))
                                    {
                                        DateTime.TryParse(ParameterNode.InnerText, out tempTime);
                                        timePicker.Value = tempTime;
                                    }
                                }
                                catch { /* все равно будет фейл в одной из функций, вызывываемой в одном из триев наверху */ }
                                // Time format with up/down arrows replaces the calendar drop-down.
                                timePicker.Format = DateTimePickerFormat.Time;
                                timePicker.ShowUpDown = true;
                                // The picker is wired to the text handler, which writes the
                                // picked value to the node and notifies listeners.
                                timePicker.ValueChanged += new EventHandler(ParameterControl_TextChanged);
                                this.ParameterControl = timePicker;
                                this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                                this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                                break;
                            case XmlTypeCode.Date:
                                Nevron.UI.WinForm.Controls.NDateTimePicker datePicker = new Nevron.UI.WinForm.Controls.NDateTimePicker();
                                try
                                {
                                    DateTime tempDate;
                                    if (!string.IsNullOrEmpty(ParameterSchema.DefaultValue))
                                    {
                                        DateTime.TryParse(ParameterSchema.DefaultValue, out tempDate);
                                        datePicker.Value = tempDate;
                                    }
                                    if (!string.IsNullOrEmpty(defaultValue))
                                    {
                                        DateTime.TryParse(defaultValue, out tempDate);
                                        datePicker.Value = tempDate;
                                    }
                                    if (!string.IsNullOrEmpty(ParameterNode.InnerText))
                                    {
                                        DateTime.TryParse(ParameterNode.InnerText, out tempDate);
                                        datePicker.Value = tempDate;
                                    }
                                }
                                catch { /* все равно будет фейл в одной из функций, вызывываемой в одном из триев наверху */ }
                                // No Format is set here, so the date picker keeps the library's
                                // default format.
                                datePicker.ValueChanged += new EventHandler(ParameterControl_TextChanged);
                                this.ParameterControl = datePicker;
                                this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                                this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                                break;
                            case XmlTypeCode.DateTime:
                                Nevron.UI.WinForm.Controls.NDateTimePicker dateTimePicker = new Nevron.UI.WinForm.Controls.NDateTimePicker();
                                try
                                {
                                    DateTime tempDateTime;
                                    if (!String.IsNullOrEmpty(ParameterSchema.DefaultValue))
                                    {
                                        DateTime.TryParse(ParameterSchema.DefaultValue, out tempDateTime);
                                        dateTimePicker.Value = tempDateTime;
                                    }
                                    if (!string.IsNullOrEmpty(defaultValue))
                                    {
                                        DateTime.TryParse(defaultValue, out tempDateTime);
                                        dateTimePicker.Value = tempDateTime;
                                    }
                                    if (!String.IsNullOrEmpty(ParameterNode.InnerText))
                                    {
                                        DateTime.TryParse(ParameterNode.InnerText, out tempDateTime);
                                        dateTimePicker.Value = tempDateTime;
                                    }
                                }
                                catch { /* все равно будет фейл в одной из функций, вызывываемой в одном из триев наверху */ }
                                // Long format shows the date part; the whole DateTime value is
                                // still written to the node by the handler.
                                dateTimePicker.Format = DateTimePickerFormat.Long;
                                dateTimePicker.ValueChanged += new EventHandler(ParameterControl_TextChanged);
                                this.ParameterControl = dateTimePicker;
                                this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                                this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                                break;
                        }
                    }
                    else if (XmlWithSchemaDocument.IsCreatableParent(ParameterSchema))
                    {
                        // массив-таблица
                        WizardParameterArray parameterArray = new WizardParameterArray(appl, ParameterNode, ParameterSchema, addParam);
                        // addParam from the description goes only to this editor.
                        this.ParameterControl = parameterArray;
                        this.ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
                        this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(ParameterNode, ParameterSchema);
                        parameterArray.ValueChanged += new WizardParameterArray.ValueChangedHandler(control_ValueChanged);
                    }
                    // Layout attributes are applied after the editor exists. A non-numeric value
                    // makes Convert.ToInt32 throw, the outer catch logs it, and the visible,
                    // caption and default steps after it are skipped.
                    attr = parameterDescription.Attributes["left"];
                    if (attr != null)
                    {
                        this.Left = Convert.ToInt32(attr.Value);
                    }
                    attr = parameterDescription.Attributes["top"];
                    if (attr != null)
                    {
                        this.Top = Convert.ToInt32(attr.Value);
                    }
                    attr = parameterDescription.Attributes["width"];
                    if (attr != null)
                    {
                        // Only the inner editor gets the given width; the outer control grows to
                        // match but never shrinks. For example, width 250 on the default 180 makes
                        // both 250.
                        ParameterControl.Width = Convert.ToInt32(attr.Value);
                        if (this.Width < ParameterControl.Width)
                        {
                            this.Width = ParameterControl.Width;
                        }
                    }
                    attr = parameterDescription.Attributes["height"];
                    if (attr != null)
                    {
                        // When the outer control is shorter, its new height leaves room for the
                        // label as well. For example, height 100 against the default 50 gives 100
                        // + 20 = 120.
                        ParameterControl.Height = Convert.ToInt32(attr.Value);
                        if (this.Height < ParameterControl.Height)
                        {
                            this.Height = ParameterControl.Height + this.parameterControl.Location.Y;
                        }
                    }
                    attr = parameterDescription.Attributes["visible"];
                    if (attr != null)
                    {
                        // Comparison ignores case, and any value other than "true" hides the
                        // control. CheckAndSetVisibleIf keeps a hidden control hidden.
                        descriptionVisible = attr.Value.ToLower() == "true";
                        this.Visible = descriptionVisible;
                    }
                    attr = parameterDescription.Attributes["caption"];
                    if (attr != null)
                    {
                        // This overrides the schema caption, but every change handler below
                        // recomputes ParameterName from the schema, so the caption is replaced
                        // after the first edit.
                        this.ParameterName = attr.Value;
                    }
                    if (!String.IsNullOrEmpty(defaultValue) && String.IsNullOrEmpty(ParameterNode.InnerText))
                    {
                        // This runs after the editor was filled. Only a node without text receives
                        // the wizard default.
                        appl.Document.SetInnerText(ParameterNode, defaultValue, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only; the constructor goes on to CheckAndSetVisibleIf.
                appl.WriteLog(ex);
            }
        }

        /// <summary>
        /// MaxLength is set from the schema's maximum length, converted to int.
        /// </summary>
        static void SetMaxLengthForInputBox(NTextBox parameterTextBox, XmlSchemaElement parameterSchemaElement)
        {
            long minLengthValue, maxLengthValue, minInclusiveValue, maxInclusiveValue;
            XmlWithSchemaDocument.GetMinMaxLengthValues(parameterSchemaElement,
                out minLengthValue, out maxLengthValue, out minInclusiveValue, out maxInclusiveValue);
            parameterTextBox.MaxLength = (int)maxLengthValue;
        }

        /// <summary>
        /// The setter removes the current editor from Controls, which on the first call is the
        /// designer placeholder, then places the new one below the label at tab index 1. The hover
        /// handler is attached to the editor and to its direct children only, so the tooltip also
        /// shows over composite editors such as the button box. Deeper descendants are not hooked.
        /// </summary>
        protected Control ParameterControl
        {
            get { return parameterControl; }
            set
            {
                this.Controls.Remove(this.parameterControl);
                this.parameterControl = value;
                this.parameterControl.Location = new System.Drawing.Point(0, 20);
                this.parameterControl.Name = "parameterControl";
                this.parameterControl.TabIndex = 1;
                this.parameterControl.MouseHover += new EventHandler(parameterControl_MouseHover);
                foreach(Control innerControl in parameterControl.Controls)
                {
                    innerControl.MouseHover += new EventHandler(parameterControl_MouseHover);
                }
                this.Controls.Add(this.parameterControl);
            }
        }

        /// <summary>
        /// Имя параметра
        /// </summary>
        public string ParameterName
        {
            get { return parameterName.Text; }
            set { parameterName.Text = value; }
        }

        /// <summary>
        /// Строка, определяющая параметр
        /// </summary>
        public XmlNodeCM ParameterNode { get; set; }
        
        public XmlSchemaElement ParameterSchema { get; set; }

        /// <summary>
        /// The setter wraps the text at 64 characters with &lt;br/&gt; between lines; the getter
        /// returns the wrapped form.
        /// </summary>
        public string ParameterTooltip
        {
            get { return parameterTooltip.Content.Text; }
            set { parameterTooltip.Content.Text = Lanlara.Xml.Text.WrapText(value, 64, "<br/>"); }
        }       

        /// <summary>
        /// Serves text boxes and all date pickers. The caption is refreshed first, then the value
        /// is written back according to the sender's type, then listeners are notified. The button
        /// box's inner text box is an NTextBox too, so dialog results reach the node here.
        /// </summary>
        void ParameterControl_TextChanged(object sender, EventArgs e)
        {
            //так как идет биндинг name для новых элементов отрабатывает задом наперед
            //сначала обновится вышеуказанный биндинг и только потом отбиндятся name
            //поэтому тут обновим name содержащий последнего ребеночка будет обновлен до обновление ребаиндинга
            ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);

            // Text boxes and date pickers write back to the node. For other senders this handler
            // just refreshes the caption and notifies.
            NTextBox textBox = sender as NTextBox;
            if (textBox != null)
            {
                ParameterNode.InnerText = textBox.Text;
                
            }
            NDateTimePicker picker = sender as NDateTimePicker;
            if (picker != null)
            {
                // Same type-code choice as in CreateParameter, so the written format matches the
                // picker kind. Time gives "HH:mm:ss", Date gives "yyyy-MM-dd", and anything else
                // gives full xs:dateTime text with no time-zone suffix.
                XmlTypeCode typeCode = ParameterSchema.SchemaType == null ? ParameterSchema.ElementSchemaType.TypeCode : ParameterSchema.SchemaType.TypeCode;
                if (typeCode == XmlTypeCode.Time)
                    ParameterNode.InnerText = XmlConvert.ToString(picker.Value, "HH:mm:ss");
                else if (typeCode == XmlTypeCode.Date)
                    ParameterNode.InnerText = XmlConvert.ToString(picker.Value, "yyyy-MM-dd");
                else
                    ParameterNode.InnerText = XmlConvert.ToString(picker.Value, XmlDateTimeSerializationMode.Unspecified);
            }
            // Raised for every sender, including ones that matched neither cast.
            if (ValueChanged != null)
                ValueChanged(this);
        }


        /// <summary>
        /// Writes the text of the selected item, which is the enumeration value added while
        /// building the combo. An index of -1 leaves the node unchanged, but ValueChanged is still
        /// raised.
        /// </summary>
        void control_SelectedIndexChanged(object sender, EventArgs e)
        {
            //так как идет биндинг name для новых элементов отрабатывает задом наперед
            //сначала обновится вышеуказанный биндинг и только потом отбиндятся name
            //поэтому тут обновим name содержащий последнего ребеночка будет обновлен до обновление ребаиндинга
            ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);

            NComboBox comboBox = sender as NComboBox;
            if (comboBox != null && comboBox.SelectedIndex != -1)
            {
                ParameterNode.InnerText = comboBox.Items[comboBox.SelectedIndex].Text;
            }
            if (ValueChanged != null)
                ValueChanged(this);
        }

        /// <summary>
        /// Shows the tooltip for whichever hooked control the pointer rests on, the editor itself
        /// or one of its direct children.
        /// </summary>
        void parameterControl_MouseHover(object sender, EventArgs e)
        {
            Control result = sender as Control;
            if(result != null)
            parameterTooltip.SetTooltip(result);
        }
        /// <summary>
        /// Выбрать текст из редактируемого элемента
        /// </summary>
        public void SelectControl()
        {
            // Moves focus to whichever editor the ParameterControl setter installed last.
            ParameterControl.Select();
        }

        /// <summary>
        /// Есть ли текст в параметре
        /// </summary>
        public bool IsParameterFilled
        {
            // Reads the current editor's Text; for the button editor that is its inner text box,
            // through the Text override.
            get { return !String.IsNullOrEmpty(parameterControl.Text); }
        }

        /// <summary>
        /// Дефолтный текст параметра
        /// </summary>
        public string ParameterText
        {
            get { return ParameterControl.Text; }
        }

        /// <summary>
        /// The dialog is built from the schema's Editor and EditorParams attributes, the node and
        /// the current text. A BitMaskDialog gets the document's schema path before InitDialog
        /// runs. On confirmation, setting the inner text box fires ParameterControl_TextChanged,
        /// which writes the node and raises ValueChanged. ValueChanged is then raised a second time
        /// below.
        /// </summary>
        void ButtonControl_Click(object sender, EventArgs e)
        {
            try
            {
                string editorName = XmlWithSchemaDocument.GetSchemaAttribute(ParameterSchema, 
                    "Lanlara:Editor", null);
                string editorParams = XmlWithSchemaDocument.GetSchemaAttribute(ParameterSchema, 
                    "Lanlara:EditorParams", null);
                CustomDialogFactory factory = new CustomDialogFactory(editorName, editorParams, appl.Document);
                CustomDialog dialog = factory.CreateDialog(ParameterNode, ParameterText);
                // хак для окна с битовыми масками
                BitMaskDialog bitMaskDialog = dialog as BitMaskDialog;
                if(null != bitMaskDialog)
                {
                    bitMaskDialog.SchemaPath = appl.Document.SchemaPath;
                }
                factory.InitDialog(dialog, ParameterText, ParameterNode);
                if (dialog.DoModal())
                {
                    ((WizardParameterControlWithButton)ParameterControl).TextBoxControl.Text = dialog.Value;

                    ParameterControl.Text = dialog.Value;

                    // необходимо обновить содержимое заголовка нода, если оно задано через XPath выражение
                    ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);

                    if (ValueChanged != null)
                        ValueChanged(this);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the factory, the dialog or the cast are logged, and the node
                // keeps its previous value.
                appl.WriteLog(ex);
            }            
        }

        /// <summary>
        /// Relay for child editors that handle their own values; only the caption is refreshed here
        /// before notifying.
        /// </summary>
        void control_ValueChanged(object sender)
        {
            ParameterName = XmlWithSchemaDocument.GetNodeUICaption(ParameterNode, ParameterSchema, true, null);
            if (ValueChanged != null)
                ValueChanged(this);
        }

        /// <summary>
        /// Walks from the parameter node up its parents, pairing each one with the matching schema
        /// parent. The walk stops at the first VisibleIf that fails, or when either chain runs out.
        /// For example, a false condition on a grandparent hides this control even when its own
        /// condition passes. The result is combined with the description's visible flag, so a
        /// control hidden by the description stays hidden. The method is public and can be called
        /// again to re-evaluate visibility.
        /// </summary>
        public void CheckAndSetVisibleIf()
        {
            bool visible = true;
            XmlNodeCM node = ParameterNode;
            XmlSchemaElement schemaElement = ParameterSchema;
            while (node != null)
            {
                if (schemaElement == null)
                    break;
                string visibleIf = XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:VisibleIf", null);
                if (!string.IsNullOrEmpty(visibleIf))
                    if (!XmlWithSchemaDocument.CheckVisibleIf(node, schemaElement, visibleIf))
                    {
                        visible = false;
                        break;
                    }
                node = node.ParentNode;
                schemaElement = XmlWithSchemaDocument.GetSchemaParent(schemaElement);
            }
            this.Visible = visible && descriptionVisible;
        }
    }
}
