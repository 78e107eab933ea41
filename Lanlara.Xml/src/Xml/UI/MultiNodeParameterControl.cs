/*
 * Builds one labelled editor for an XML element from its schema and node, and reports each edit
 * through the ValueChanged event with the node, the schema and the new text. Create stores the
 * document, node and schema, then CreateParameter picks the editor by testing the schema in a
 * fixed order: array, button editor, enumeration, reference, string, integer, then date and time.
 * FireChangedEvent next raises one event for the starting value, and CheckAndSetVisibleIf enables
 * or disables the whole control from VisibleIf conditions on the node and its ancestors. Each
 * editor's change event goes to a handler that refreshes the caption before forwarding the value,
 * and ValidateNode checks the editor text against the simple type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI
{
	public class MultiNodeParameterControl : UserControl, IMultiNodeValidation
	{

		/// <summary>
		/// newValue is the text taken from the editor, and it may be null: for example, a combo box
		/// with no selected item, or a text handler whose sender is neither an NTextBox nor an
		/// NDateTimePicker.
		/// </summary>
		public delegate void ValueChangedHandler(object sender, XmlNodeCM node, XmlSchemaElement nodeSchema, string newValue);

		/// <summary>
		/// Handlers are stored in the valueChanged field. With the parameterless constructor,
		/// handlers attached before Create receive the starting-value event from FireChangedEvent.
		/// With the other constructor, Create runs inside the constructor, so that event fires
		/// before anyone can subscribe.
		/// </summary>
		public event ValueChangedHandler ValueChanged
		{
			add { this.valueChanged += value; }
			remove { this.valueChanged -= value; }
		}

		private IContainer components;

		private Label parameterName;

		private Control parameterControl;

		private NTooltip parameterTooltip;

		/// <summary>
		/// Null while nobody is subscribed, so every raise site checks it first.
		/// </summary>
		private ValueChangedHandler valueChanged;

		private XmlWithSchemaDocument document;

		public XmlNodeCM mainElementNode;

		public XmlSchemaElement mainElementSchema;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The plain Control added here is only a placeholder. The ParameterControl setter removes
		/// it and puts the real editor at y 20 rather than 25.
		/// </summary>
		private void InitializeComponent()
		{
			this.parameterName = new Label();
			this.parameterControl = new Control();
			this.parameterTooltip = new NTooltip();
			this.SuspendLayout();
			// 
			// parameterName
			// 
			this.parameterName.AutoSize = true;
			this.parameterName.Location = new Point(3, 0);
			this.parameterName.Name = "parameterName";
			this.parameterName.Size = new Size(82, 13);
			this.parameterName.TabIndex = 0;
			this.parameterName.Text = "parameterName";
			// 
			// parameterControl
			// 
			this.parameterControl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.parameterControl.Location = new Point(0, 25);
			this.parameterControl.Name = "parameterControl";
			this.parameterControl.Size = new Size(180, 22);
			this.parameterControl.TabIndex = 1;
			// 
			// parameterTooltip
			// 
			this.parameterTooltip.Content.AutoSizeMask = AutoSizeMask.Width | AutoSizeMask.Height;
			this.parameterTooltip.Content.ImageAlign = ContentAlignment.TopLeft;
			this.parameterTooltip.Content.TextAlign = ContentAlignment.TopLeft;
			this.parameterTooltip.Content.TreatAsOneEntity = false;
			this.parameterTooltip.Heading.AutoSizeMask = AutoSizeMask.Width | AutoSizeMask.Height;
			this.parameterTooltip.Heading.ImageAlign = ContentAlignment.TopLeft;
			this.parameterTooltip.Heading.TextAlign = ContentAlignment.TopLeft;
			this.parameterTooltip.Heading.TreatAsOneEntity = false;
			this.parameterTooltip.HideDelay = 100;
			this.parameterTooltip.ShowDelay = 700;
			// 
			// MultiNodeParameterControl
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = Color.Transparent;
			this.Controls.Add(this.parameterName);
			this.Controls.Add(this.parameterControl);
			this.Name = "MultiNodeParameterControl";
			this.Size = new Size(180, 50);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Конструктор для создания контрола по документу
		/// </summary>
		/// <param name="doc">Документ</param>
		/// <param name="parameterNode">Узел библиотеки</param>
		/// <param name="parameterSchema">Схема</param>
		/// <param name="parameterNameWithParent">Расставить имена параметров с учетом родителя</param>
		public MultiNodeParameterControl(XmlWithSchemaDocument doc, XmlNodeCM parameterNode, XmlSchemaElement parameterSchema, bool parameterNameWithParent)
		{
			this.ParameterNode = parameterNode;
			this.ParameterSchema = parameterSchema;
			this.document = doc;
			this.ParameterNameWithParent = parameterNameWithParent;
			// InitializeComponent must run before Create, because Create writes to the label and
			// the tooltip built here. Create assigns the same four values again.
			InitializeComponent();
			this.Create(doc, parameterNode, parameterSchema, parameterNameWithParent);
		}

		/// <summary>
		/// Конструктор для настроенных под редакторе файлов
		/// </summary>
		public MultiNodeParameterControl()
		{
			// Node, schema and document stay unset, and the placeholder editor stays in place,
			// until Create is called.
			InitializeComponent();
		}

		/// <summary>
		/// checkVisibleIf set to false skips the enable or disable pass, so the control stays
		/// enabled until CheckAndSetVisibleIf is called.
		/// </summary>
		public void Create(XmlWithSchemaDocument doc, XmlNodeCM parameterNode, XmlSchemaElement parameterSchema, bool parameterNameWithParent, bool checkVisibleIf = true)
		{
			this.ParameterNode = parameterNode;
			this.ParameterSchema = parameterSchema;
			this.document = doc;
			this.ParameterNameWithParent = parameterNameWithParent;

			// FireChangedEvent chooses its handler by the editor's type, so it only works after
			// CreateParameter has replaced the placeholder.
			this.CreateParameter();
			this.FireChangedEvent();

			if (checkVisibleIf)
				this.CheckAndSetVisibleIf();
		}

		#region Для компоновщика
		/// <summary>
		/// With a null schema no editor is built and the placeholder stays. Any exception is logged
		/// and swallowed, which leaves whatever was built up to that point.
		/// </summary>
		private void CreateParameter()
		{
			try
			{
				if (this.ParameterSchema != null)
				{

					// The simple type gives the .NET value type that picks the string, integer and
					// date branches. vType stays null when the element has no simple type.
					XmlSchemaSimpleType stype = XmlWithSchemaDocument.CheckSchemaSimpleType(this.ParameterSchema);

					XmlSchemaDatatype type = stype != null ? stype.Datatype : null;
					Type vType = type == null ? null : type.ValueType;
					string refName = null;
					int isRef = XmlWithSchemaDocument.IsChangeableReference(this.ParameterSchema, ref refName);
					// The branches below are tested in order and only the first match builds an
					// editor. An element with a creatable child and isRef 0 therefore becomes an
					// array editor even when it also carries an editor attribute.
					XmlSchemaElement childElement = XmlWithSchemaDocument.GetCreatableChild(this.ParameterSchema);

					/* Если элемент является массивом */
					if (XmlWithSchemaDocument.IsRefsArray(this.ParameterSchema) || ((childElement != null) && (isRef == 0)))
					{
						// The array editor has its own height, so this control grows to the label
						// plus that height and anchors on all sides.
						MultiNodeParameterArrayControl control = new MultiNodeParameterArrayControl(this.document, this.ParameterNode, this.ParameterSchema);
						this.ParameterControl = control;
						this.ParameterName = this.GetParameterName();
						this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
						control.ValueChanged += new MultiNodeParameterArrayControl.ValueChangedHandler(control_ValueChanged);
						this.Height = parameterName.Height + control.Height;
						control.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
						control.Width = this.Width;
					}

					/* Если необходимо сделать редактор по кнопке */
					else if (string.IsNullOrEmpty(XmlWithSchemaDocument.GetSchemaAttribute(this.ParameterSchema, "Lanlara:Editor", null)) == false)
					{
						// Used when the schema has a non-empty Lanlara:Editor attribute. The text
						// box is edited directly and the button opens the dialog in
						// ButtonControl_Click.
						MultiNodeParameterControlWithButton control = new MultiNodeParameterControlWithButton();
						this.ParameterControl = control;
						this.ParameterName = this.GetParameterName();
						this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
						// The schema default is written first and a non-empty node value then
						// overwrites it, so an empty node shows the default.
						if (!string.IsNullOrEmpty(this.ParameterSchema.DefaultValue))
							control.TextBoxControl.Text = this.ParameterSchema.DefaultValue;
						if (this.ParameterNode != null && !string.IsNullOrEmpty(this.ParameterNode.InnerText))
							control.TextBoxControl.Text = this.ParameterNode.InnerText;
						control.TextBoxControl.TextChanged += new EventHandler(ParameterControl_TextChanged);
						control.ButtonControl.Click += new EventHandler(ButtonControl_Click);
						control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
						control.Width = this.Width;

					}

					/* Если элемент может быть только перечеслением */
					else if (XmlWithSchemaDocument.IsEnum(this.ParameterSchema) == true)
					{

						/* Нестандартный показ выпадающего окна */
						if (XmlWithSchemaDocument.GetSchemaAttribute(this.ParameterSchema, "Lanlara:ChoiceDropDown", false))
						{
							// The drop-down sits inside a resizable wrapper. Its change events
							// reach control_ValueChanged with the drop-down as sender, but the
							// starting-value event passes the wrapper, so its Text is what gets
							// sent.
							MultiNodeParameterResizableControl control = new MultiNodeParameterResizableControl();
							ChoiceDropDownControl dropDownControl = new ChoiceDropDownControl(this.ParameterNode, this.ParameterSchema, false) { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
							control.ParameterControl = dropDownControl;
							dropDownControl.ValueChanged += new ChoiceDropDownControl.ValueChangedHandler(control_ValueChanged);
							this.Height = parameterName.Height + control.Height;
							control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
							control.Width = this.Width;
							this.ParameterControl = control;
							this.ParameterName = this.GetParameterName();
							this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
						}
						else
						{
							// The plain combo box is filled from the enumeration facets of the
							// simple type's restriction.
							NComboBox control = new NComboBox { ListProperties = { ColumnOnLeft = false } };
							/* Если стандартный показ то создаем обычное окно */
							this.ParameterControl = control;
							this.ParameterName = this.GetParameterName();
							this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);


							// Without a restriction the list stays empty, with only the blank
							// entry when the node is null.
							XmlSchemaSimpleTypeRestriction restriction = stype != null ? stype.Content as XmlSchemaSimpleTypeRestriction : null;
							if (restriction != null)
							{
								int nIndex = ParameterNode == null ? 1 : 0;
								bool nodeValueSelected = false;

								//Если НЕ задано значение по умолчанию, то в качестве 1-го значения, 
								//которое должно быть в списке, будет пустое. Отсечка происходит при проверке === NULL.
								//Т.е. в ParameterNode === NULL.
								if (ParameterNode == null)
									control.Items.Add("");

								// nIndex counts only the items actually added. Facets hidden by
								// VisibleIf are skipped, so nIndex stays equal to the position in
								// the list. The empty item added for a null node occupies index 0,
								// so nIndex then starts at 1.
								foreach (XmlSchemaObject o in restriction.Facets)
								{
									// Facets other than enumerations, such as length or pattern,
									// are skipped.
									XmlSchemaEnumerationFacet ef = o as XmlSchemaEnumerationFacet;
									if (ef != null)
									{
										string visibleIf = null;
										// Only the first attribute named exactly Lanlara:VisibleIf
										// is used. With none, null is passed to CheckVisibleIf.
										if (ef.UnhandledAttributes != null)
										{
											foreach (XmlAttribute a in ef.UnhandledAttributes)
											{
												if (a.Name == "Lanlara:VisibleIf")
												{
													visibleIf = a.Value;
													break;
												}
											}
										}
										// Example: node not null, facets A, B and C with B hidden.
										// The list becomes A, C, and C gets index 1.
										if (this.document.CheckVisibleIf(this.ParameterNode, visibleIf))
										{
											control.Items.Add(XmlWithSchemaDocument.GetEnumerationValue(ef));
											// The schema default selects its item only until the
											// node value has matched. Once nodeValueSelected is set, a
											// later default facet cannot override the stored
											// value. A default facet that comes before the
											// matching one is still overridden by the match.
											if (string.IsNullOrEmpty(this.ParameterSchema.DefaultValue) == false && this.ParameterSchema.DefaultValue == ef.Value && !nodeValueSelected)
												control.SelectedIndex = nIndex;
											else if ((this.ParameterNode != null) && (this.ParameterNode.InnerText == XmlWithSchemaDocument.GetEnumerationValue(ef)))
											{
												control.SelectedIndex = nIndex;
												nodeValueSelected = true;
											}
											nIndex++;
										}
									}
								}
							}
							// The handler is attached after the list is filled, so filling and
							// preselecting raise nothing. The first event comes from
							// FireChangedEvent.
							control.SelectedIndexChanged += new EventHandler(control_SelectedIndexChanged);
							control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
							control.Width = this.Width;
						}
					}

					/* Если элемент ссылка */
					else if (isRef != 0)
					{
						// Used for references that matched neither the array test nor the editor
						// or enumeration tests.
						MultiNodeParameterReference control = new MultiNodeParameterReference(this.document, this.ParameterNode, this.ParameterSchema);
						this.ParameterControl = control;
						this.ParameterName = this.GetParameterName();
						this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
						control.ValueChanged += new MultiNodeParameterReference.ValueChangedHandler(control_ValueChanged);
						control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
						control.Width = this.Width;
					}

					/* Если элемент prop элемент типа string */
					else if (vType == typeof(string))
					{
						// Text precedence matches the button editor: the schema default first,
						// then a non-empty node value.
						NTextBox control = new NTextBox();
						this.ParameterControl = control;
						this.ParameterName = this.GetParameterName();
						this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
						if (!string.IsNullOrEmpty(this.ParameterSchema.DefaultValue))
							control.Text = this.ParameterSchema.DefaultValue;
						if (this.ParameterNode != null && !string.IsNullOrEmpty(this.ParameterNode.InnerText))
							control.Text = this.ParameterNode.InnerText;
						//Ограничения на ввод в TextBox
						SetMaxLengthForInputBox(control, this.ParameterSchema);
						control.TextChanged += new EventHandler(ParameterControl_TextChanged);
						control.LostFocus += new EventHandler(control_LostFocus);
						control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
						control.Width = this.Width;
					}

					/* Если элемент целочисленный */
					else if ((vType == typeof(int)) || (vType == typeof(uint)) || (vType == typeof(long)) || (vType == typeof(ulong)))
					{
						// Covers int, uint, long and ulong. Other numeric value types match no
						// branch, so no editor is built and the placeholder stays.
						NTextBox control = new NTextBox();
						this.ParameterControl = control;
						this.ParameterName = this.GetParameterName();
						this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
						if (!string.IsNullOrEmpty(this.ParameterSchema.DefaultValue))
							control.Text = this.ParameterSchema.DefaultValue;
						if (this.ParameterNode != null && !string.IsNullOrEmpty(this.ParameterNode.InnerText))
							control.Text = this.ParameterNode.InnerText;
						control.InputMode = TextBoxInputMode.Integer;
						control.TextChanged += new EventHandler(ParameterControl_TextChanged);
						control.LostFocus += new EventHandler(control_LostFocus);
						control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
						control.Width = this.Width;
					}

					/* Если элемент дата-время */
					else if (vType == typeof(DateTime))
					{
						// An inline SchemaType takes priority, and otherwise the compiled
						// ElementSchemaType gives the type code.
						XmlTypeCode typeCode = this.ParameterSchema.SchemaType == null ? this.ParameterSchema.ElementSchemaType.TypeCode : this.ParameterSchema.SchemaType.TypeCode;
						switch (typeCode)
						{
							case XmlTypeCode.Time:/* Чч:мм:сс */
								{
									NDateTimePicker control = new NDateTimePicker();
									// When TryParse fails, t holds default(DateTime) and is still
									// assigned. If that assignment throws, the empty catch keeps
									// the picker's current value. The node value is applied after
									// the default, so it wins.
									DateTime t;
									try
									{
										if (!string.IsNullOrEmpty(this.ParameterSchema.DefaultValue))
										{
											DateTime.TryParse(this.ParameterSchema.DefaultValue, out t);
											control.Value = t;
										}
										if (this.ParameterNode != null && !string.IsNullOrEmpty(this.ParameterNode.InnerText))
										{
											DateTime.TryParse(this.ParameterNode.InnerText, out t);
											control.Value = t;
										}
									}
									catch
									{ }
									/* Stock windows.forms DateTimePicker */
									control.Format = DateTimePickerFormat.Time;
									// Spin buttons replace the calendar drop-down for time-only
									// values.
									control.ShowUpDown = true;
									control.ValueChanged += new EventHandler(ParameterControl_TextChanged);
									control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
									control.Width = this.Width;
									this.ParameterControl = control;
									this.ParameterName = this.GetParameterName();
									this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
								}
								break;
							// The picker's own default format is kept for dates.
							case XmlTypeCode.Date: /* ДД.ММ.ГГГГ */
								{
									NDateTimePicker control = new NDateTimePicker();
									DateTime t;
									try
									{
										if (!string.IsNullOrEmpty(this.ParameterSchema.DefaultValue))
										{
											DateTime.TryParse(this.ParameterSchema.DefaultValue, out t);
											control.Value = t;
										}
										if (this.ParameterNode != null && !string.IsNullOrEmpty(this.ParameterNode.InnerText))
										{
											DateTime.TryParse(this.ParameterNode.InnerText, out t);
											control.Value = t;
										}
									}
									catch
									{ }
									control.ValueChanged += new EventHandler(ParameterControl_TextChanged);
									control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
									control.Width = this.Width;
									this.ParameterControl = control;
									this.ParameterName = this.GetParameterName();
									this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
								}
								break;
							case XmlTypeCode.DateTime: /* ДД.ММ.ГГГГ Чч:мм:сс */
								{
									NDateTimePicker control = new NDateTimePicker();
									DateTime t;
									try
									{
										if (!string.IsNullOrEmpty(this.ParameterSchema.DefaultValue))
										{
											DateTime.TryParse(this.ParameterSchema.DefaultValue, out t);
											control.Value = t;
										}
										if (this.ParameterNode != null && !string.IsNullOrEmpty(this.ParameterNode.InnerText))
										{
											DateTime.TryParse(this.ParameterNode.InnerText, out t);
											control.Value = t;
										}
									}
									catch
									{ }
									// The long format is used for combined date and time.
									control.Format = DateTimePickerFormat.Long;
									control.ValueChanged += new EventHandler(ParameterControl_TextChanged);
									control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
									control.Width = this.Width;
									this.ParameterControl = control;
									this.ParameterName = this.GetParameterName();
									this.ParameterTooltip = XmlWithSchemaDocument.GetAnnotation(this.ParameterNode, this.ParameterSchema);
								}
								break;
							// Other DateTime-mapped type codes, such as gYear, build no editor.
							default:
								break;
						}

					}
				}
			} catch (Exception ex)
			{
                Lanlara.LogRoute.Log.Write(ex);
			}
		}

		private static void SetMaxLengthForInputBox(NTextBox parameterTextBox, XmlSchemaElement parameterSchemaElement)
		{
			long minLengthValue, maxLengthValue, minInclusiveValue, maxInclusiveValue;
			XmlWithSchemaDocument.GetMinMaxLengthValues
				(parameterSchemaElement, out minLengthValue, out maxLengthValue, out minInclusiveValue, out maxInclusiveValue);
			// Only the maximum length is used. The cast to int assumes the value fits into an
			// int.
			parameterTextBox.MaxLength = (int)maxLengthValue;
		}

		/// <summary>
		/// Выброс соответсвующего события после обвала элемента
		/// </summary>
		private void FireChangedEvent()
		{
			// Array editors and the placeholder match none of these checks, so no starting-value
			// event is raised for them.
			if (this.ParameterControl is MultiNodeParameterControlWithButton)
			{
				// The text handler reads text only from an NTextBox or an NDateTimePicker sender,
				// so the value sent here depends on the wrapper's actual type.
				this.ParameterControl_TextChanged(this.ParameterControl, null);
				return;
			}
			if (this.ParameterControl is MultiNodeParameterResizableControl)
			{
				this.control_ValueChanged(this.ParameterControl);
				return;

			}
			if (this.ParameterControl is NComboBox)
			{
				this.control_SelectedIndexChanged(this.ParameterControl, null);
				return;
			}
			if (this.ParameterControl is MultiNodeParameterReference)
			{
				this.control_ValueChanged(this.ParameterControl);
				return;
			}
			if (this.ParameterControl is NTextBox)
			{
				this.ParameterControl_TextChanged(this.ParameterControl, null);
				return;
			}
			// The picker's value is sent in the XML schema form for its type code.
			if (this.ParameterControl is NDateTimePicker) this.ParameterControl_TextChanged(this.ParameterControl, null);
		}
		#endregion

		/// <summary>
		/// Включение выключение контрола
		/// </summary>
		public void CheckAndSetVisibleIf()
		{
			// A null node or null schema skips the loop and leaves the control enabled.
			bool enabled = true;
			XmlNodeCM node = this.ParameterNode;
			XmlSchemaElement schema = this.ParameterSchema;
			while ((node != null) && (schema != null))
			{
				string visibleIfValue = XmlWithSchemaDocument.GetSchemaAttribute(schema, "Lanlara:VisibleIf", null);
				// The first ancestor level whose VisibleIf evaluates false disables the control,
				// and no higher level is checked.
				if ((string.IsNullOrEmpty(visibleIfValue) == false) && (XmlWithSchemaDocument.CheckVisibleIf(node, schema, visibleIfValue) == false))
				{
					enabled = false;
					break;
				}
				// Node and schema move up together. The walk ends as soon as either one has no
				// parent.
				node = node.ParentNode;
				schema = XmlWithSchemaDocument.GetSchemaParent(schema);
			}
			this.Enabled = enabled;
		}

		#region Протектед

		protected Control ParameterControl
		{
			get { return parameterControl; }
			// value must not be null, because it is dereferenced at once. Hover tooltips are wired
			// to the editor and its direct children only, not to deeper descendants.
			set {
				// The previous editor is removed so only one editor stays in Controls.
				this.Controls.Remove(parameterControl);
				parameterControl = value;
				parameterControl.Location = new Point(0, 20);
				parameterControl.Name = "parameterControl";
				parameterControl.TabIndex = 1;
				parameterControl.MouseHover += new EventHandler(parameterControl_MouseHover);
				foreach (Control control in parameterControl.Controls)
				{
					control.MouseHover += new EventHandler(parameterControl_MouseHover);
				}
				this.Controls.Add(parameterControl);
			}
		}

		#endregion

		#region Паблик

		/// <summary>
		/// Имя параметра(коипируем Text parameterName)
		/// </summary>
		public string ParameterName
		{
			get { return parameterName.Text; }
			set { parameterName.Text = value; }
		}

		/// <summary>
		/// XML-узел параметра
		/// </summary>
		public XmlNodeCM ParameterNode
		{
			get;
			set;
		}

		/// <summary>
		/// XML-схема параметра
		/// </summary>
		public XmlSchemaElement ParameterSchema
		{
			get;
			set;
		}

		/// <summary>
		/// Подсказка параметра
		/// </summary>
		public String ParameterTooltip
		{
			// Text is wrapped at 64 characters with <br/> breaks before it is stored, so the
			// getter returns the wrapped form.
			set { parameterTooltip.Content.Text = Lanlara.Xml.Text.WrapText(value, 64, "<br/>"); }
			get { return parameterTooltip.Content.Text; }
		}

		public bool IsParameterFilled
		{
			// Reads the editor's displayed text, so a combo box with the blank entry selected
			// counts as unfilled.
			get { return !string.IsNullOrEmpty( this.parameterControl.Text ); }
		}

		/// <summary>
		/// Текст выбранного нутри контрола параметра
		/// </summary>
		public string ParameterText
		{
			get { return ParameterControl.Text; }
		}

		public bool ParameterNameWithParent
		{
			get;
			set;
		}
		#endregion

		#region Обработчики событий
		/*Обработчик событий для Text контролов*/
		private void ParameterControl_TextChanged(object sender, EventArgs e)
		{
			// The caption is rebuilt on every change, as GetParameterName reads the node and the
			// schema.
			this.ParameterName = this.GetParameterName();
			NTextBox tb = sender as NTextBox;
			string text = null;
			if (tb != null)
			{
				text = tb.Text;
			}
			if (sender is NDateTimePicker)
			{
				var control = sender as NDateTimePicker;
				// The text sent for dates uses the XML schema lexical form, independent of the
				// current culture.
				XmlTypeCode typeCode = this.ParameterSchema.SchemaType == null ? this.ParameterSchema.ElementSchemaType.TypeCode : this.ParameterSchema.SchemaType.TypeCode;
				switch (typeCode)
				{
					case XmlTypeCode.Time:
						text = XmlConvert.ToString(control.Value, "HH:mm:ss");
						break;
					case XmlTypeCode.Date:
						text = XmlConvert.ToString(control.Value, "yyyy-MM-dd");
						break;
					case XmlTypeCode.DateTime:
						text = XmlConvert.ToString(control.Value, "yyyy-MM-ddTHH:mm:ss");
						break;
					default:
						break;
				}
			}
			// For senders other than NTextBox and NDateTimePicker, and for pickers with other type
			// codes, text stays null.
			if (this.valueChanged != null)
				this.valueChanged(this, this.ParameterNode, this.ParameterSchema, text);
		}

		/*Обработчик событий для SelectedIndexChanged*/
		private void control_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedIndex -1 sends null, while the blank entry added for a null node sends an
			// empty string.
			this.ParameterName = this.GetParameterName();
			NComboBox cb = sender as NComboBox;
			string text = null;
			if (cb != null && cb.SelectedIndex != -1)
			{
				text = cb.Items[cb.SelectedIndex].Text;
			}
			if (this.valueChanged != null)
				this.valueChanged(this, this.ParameterNode, this.ParameterSchema, text);
		}

		private void parameterControl_MouseHover(object sender, EventArgs e)
		{
			if (sender is Control)
			{
				// The shared tooltip is attached to whichever control the mouse rests on.
				parameterTooltip.SetTooltip(sender as Control);
			}
		}

		/// <summary>
		/// The dialog type and its parameters come from the Lanlara:Editor and Lanlara:EditorParams
		/// schema attributes. A dialog closed without acceptance changes nothing, and exceptions
		/// are logged.
		/// </summary>
		private void ButtonControl_Click(object sender, EventArgs e)
		{
			try
			{
				string editorValue = XmlWithSchemaDocument.GetSchemaAttribute(this.ParameterSchema, "Lanlara:Editor", null);
				string paramsValue = XmlWithSchemaDocument.GetSchemaAttribute(this.ParameterSchema, "Lanlara:EditorParams", null);
				var custom = new CustomDialogFactory(editorValue, paramsValue, document);
				CustomDialog dlg = custom.CreateDialog(this.ParameterNode, this.ParameterText);
				// A BitMaskDialog needs the schema path, and it is set before InitDialog runs.
				if (dlg is BitMaskDialog)
				{
					(dlg as BitMaskDialog).SchemaPath = this.document.SchemaPath;
				}
				custom.InitDialog(dlg, this.ParameterText, this.ParameterNode);

				// After acceptance both the inner text box and the wrapper get the value, and the
				// event carries the dialog value directly.
				if (dlg.DoModal())
				{
					(this.ParameterControl as MultiNodeParameterControlWithButton).TextBoxControl.Text = dlg.Value;
					this.ParameterControl.Text = dlg.Value;
					this.ParameterName = this.GetParameterName();
					if (this.valueChanged != null)
						this.valueChanged(this, this.ParameterNode, this.ParameterSchema, dlg.Value);
				}
			}
			catch (Exception ex)
			{
                Lanlara.LogRoute.Log.Write(ex);
			}
		}

		/// <summary>
		/// A reference editor sends the record anchor of its selected node. Any other sender sends
		/// its Text. Nothing is computed when there are no subscribers.
		/// </summary>
		private void control_ValueChanged(object sender)
		{
			this.ParameterName = this.GetParameterName();
			if (this.valueChanged != null)
			{
				MultiNodeParameterReference reference = sender as MultiNodeParameterReference;
				this.valueChanged(this, this.ParameterNode, this.ParameterSchema, reference != null ? XmlWithSchemaDocument.GetRecordAnchor(reference.Node, true).ToString() : ((Control)sender).Text);
			}
		}

		private void control_LostFocus(object sender, EventArgs e)
		{
		}

		#endregion

		#region IMultiNodeValidation Members

		/// <summary>
		/// A missing or disabled editor, or a null node, counts as valid.
		/// </summary>
		public bool ValidateNode()
		{
			Control control = this.ParameterControl;
			if ((control != null) && (control.Enabled))
			{
				string error = null;
				// On a bad value a balloon shows the error for 2000 ms. The text is reset to the
				// schema default, and a non-empty node value then overrides it, before false is
				// returned.
				if ((this.ParameterNode != null) && (XmlWithSchemaDocument.IsBadValueOfSimpleType(this.ParameterNode, this.ParameterSchema, control.Text, ref error)))
				{
					ToolTip tip = new ToolTip() { IsBalloon = true };
					tip.SetToolTip(control, error);
					tip.Show(error, control, 2000);
					if (!string.IsNullOrEmpty(this.ParameterSchema.DefaultValue))
						control.Text = this.ParameterSchema.DefaultValue;
					if (this.ParameterNode != null && !string.IsNullOrEmpty(this.ParameterNode.InnerText))
						control.Text = this.ParameterNode.InnerText;
					return false;
				}
			}
			return true;
		}

		#endregion

		/// <summary>
		/// Moves focus to the current editor, which is the placeholder until Create has built one.
		/// </summary>
		public void SelectControl()
		{
			this.ParameterControl.Select();
		}

		#region Для создания окна с несколькими элементами

		/// <summary>
		/// Создает имя параметра
		/// </summary>
		/// <returns></returns>
		private string GetParameterName()
		{
			// With no node, only the schema caption is available. With a node, the name either
			// includes its parents joined by "::" or uses the node's own caption.
			string name;
			if (this.ParameterNode != null)
				name = (this.ParameterNameWithParent) ? XmlWithSchemaDocument.GetNodeUINameWithParent(this.ParameterNode, this.ParameterSchema, "::") : XmlWithSchemaDocument.GetNodeUICaption(this.ParameterNode, this.ParameterSchema);
			else
				name = XmlWithSchemaDocument.GetCaption(this.ParameterSchema);
			return name;
		}

		#endregion

	}
}
