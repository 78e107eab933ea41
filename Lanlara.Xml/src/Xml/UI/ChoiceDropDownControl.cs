/*
 * Shows the enumeration values of an XML schema simple type as a checkable list, so a user can
 * pick several of them, and returns the picks as one ';'-terminated string through Text.
 * Constructors build the layout, store the element schema and call one of the Fill overloads.
 * These read the enumeration facets (through the item type when the type is a list), skip values
 * whose VisibleIf condition fails for the node, and tick values the node or data already holds.
 * Every Fill ends by fitting the list and the control to the item count, which happens only while
 * the OK button is visible. Ticking an item raises ValueChanged only when a constructor has wired
 * the list's CheckedChanged handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml;
using System.Xml.Schema;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.Xml.UI
{
	public class ChoiceDropDownControl : UserControl
    {
		private IContainer components;
		private NListBox enumCheckedListBox;
		private NButton btnOK;
		private NDecorator nDecorator1;
		/// <summary>
		/// Element whose simple type supplies the enumeration values; it is set only by
		/// constructors, and the parameterless and item-list constructors leave it null.
		/// </summary>
		private readonly XmlSchemaElement nodeSchema;

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Raised with this control as sender after a tick change, but only for controls built by
		/// the showOk or item-list constructor, the two that subscribe to the list's
		/// CheckedChanged.
		/// </summary>
		public event ChoiceDropDownControl.ValueChangedHandler ValueChanged;
		private void InitializeComponent()
		{
			this.enumCheckedListBox = new NListBox();
			this.btnOK = new NButton();
			this.nDecorator1 = new NDecorator();
			this.nDecorator1.BeginInit();
			this.nDecorator1.SuspendLayout();
			base.SuspendLayout();
			this.enumCheckedListBox.CheckBoxes = true;
			this.enumCheckedListBox.CheckOnClick = true;
			this.enumCheckedListBox.Dock = DockStyle.Top;
			this.enumCheckedListBox.Font = new Font("Tahoma", 8.830189f, FontStyle.Regular, GraphicsUnit.Point, 204);
			this.enumCheckedListBox.FormattingEnabled = true;
			this.enumCheckedListBox.Location = new Point(1, 1);
			this.enumCheckedListBox.Margin = new Padding(3, 4, 3, 4);
			this.enumCheckedListBox.Name = "enumCheckedListBox";
			this.enumCheckedListBox.Size = new Size(133, 264);
			this.enumCheckedListBox.TabIndex = 0;
			this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnOK.Location = new Point(77, 268);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(54, 23);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = false;
			this.btnOK.Click += new EventHandler(this.btnOK_Click);
			this.nDecorator1.Controls.Add(this.btnOK);
			this.nDecorator1.Controls.Add(this.enumCheckedListBox);
			this.nDecorator1.Dock = DockStyle.Fill;
			this.nDecorator1.Location = new Point(0, 0);
			this.nDecorator1.Name = "nDecorator1";
			this.nDecorator1.Size = new Size(135, 295);
			this.nDecorator1.TabIndex = 2;
			this.nDecorator1.Text = "nDecorator1";
			base.AutoScaleDimensions = new SizeF(7f, 14f);
			base.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = Color.White;
			base.Controls.Add(this.nDecorator1);
			this.Font = new Font("Tahoma", 8.830189f, FontStyle.Regular, GraphicsUnit.Point, 204);
			base.Margin = new Padding(3, 4, 3, 4);
			base.Name = "ChoiceDropDownControl";
			this.Size = new Size(135, 295);
			this.nDecorator1.EndInit();
			this.nDecorator1.ResumeLayout(false);
			base.ResumeLayout(false);
		}
		public ChoiceDropDownControl()
		{
			this.InitializeComponent();
		}
		public ChoiceDropDownControl(XmlSchemaElement nodeSchema)
		{
			this.InitializeComponent();
			this.nodeSchema = nodeSchema;
		}
		public ChoiceDropDownControl(XmlNodeCM node, XmlSchemaElement nodeSchema)
		{
			this.InitializeComponent();
			this.nodeSchema = nodeSchema;
			this.Fill(node);
		}
		/// <summary>
		/// Unlike the two-argument node constructor, this one also subscribes to tick changes so
		/// ValueChanged fires; the list is filled before the button visibility is applied.
		/// </summary>
		public ChoiceDropDownControl(XmlNodeCM node, XmlSchemaElement nodeSchema, bool showOk)
		{
			this.InitializeComponent();
			this.nodeSchema = nodeSchema;
			this.Fill(node);
			this.btnOK.Visible = showOk;
			this.enumCheckedListBox.CheckedChanged += new NListBoxItemCheckedEventHandler(this.enumCheckedListBox_CheckedChanged);
		}
		public ChoiceDropDownControl(List<string> items, List<bool> checkedFlags)
		{
			this.InitializeComponent();
			this.Fill(items, checkedFlags);
			this.enumCheckedListBox.CheckedChanged += new NListBoxItemCheckedEventHandler(this.enumCheckedListBox_CheckedChanged);
		}
		protected void Fill(XmlNodeCM node)
		{
			this.enumCheckedListBox.Items.Clear();
			// Finds the simple type behind the element schema; without one the list stays empty
			// and only the height adjustment runs.
			XmlSchemaSimpleType xmlSchemaSimpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(this.nodeSchema);
			if (xmlSchemaSimpleType != null)
			{
				XmlSchemaSimpleTypeRestriction xmlSchemaSimpleTypeRestriction = xmlSchemaSimpleType.Content as XmlSchemaSimpleTypeRestriction;
				XmlSchemaSimpleTypeList xmlSchemaSimpleTypeList = xmlSchemaSimpleType.Content as XmlSchemaSimpleTypeList;
				// For an xs:list type the enumeration facets sit on the item type's restriction,
				// so that restriction replaces the one read from the content.
				if (xmlSchemaSimpleTypeList != null)
				{
					xmlSchemaSimpleTypeRestriction = (xmlSchemaSimpleTypeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction);
				}
				if (xmlSchemaSimpleTypeRestriction != null)
				{
					// itemIndex counts only the items actually added, since hidden values are skipped
					// and would otherwise shift the index of the item to tick.
					int itemIndex = 0;
					foreach (XmlSchemaObject facetObject in xmlSchemaSimpleTypeRestriction.Facets)
					{
						XmlSchemaFacet xmlSchemaFacet = (XmlSchemaFacet)facetObject;
						XmlSchemaEnumerationFacet xmlSchemaEnumerationFacet = xmlSchemaFacet as XmlSchemaEnumerationFacet;
						// Only enumeration facets become items; length, pattern and other facets
						// are passed over.
						if (xmlSchemaEnumerationFacet != null)
						{
							XmlAttribute xmlAttribute = null;
							if (xmlSchemaEnumerationFacet.UnhandledAttributes != null)
							{
                                xmlAttribute = Array.Find<XmlAttribute>(xmlSchemaEnumerationFacet.UnhandledAttributes, delegate(XmlAttribute attr)
								{
									// Attribute names are compared case-insensitively, so any
									// casing of Lanlara:VisibleIf is accepted.
									return attr.Name.ToLower() == ("Lanlara:VisibleIf").ToLower();
								});
							}
							string visibleIf = (xmlAttribute != null) ? xmlAttribute.Value : null;
							// An absent or empty VisibleIf keeps the value; otherwise the
							// condition is evaluated against the node and the element schema.
							bool visible = string.IsNullOrEmpty(visibleIf) || XmlWithSchemaDocument.CheckVisibleIf(node, this.nodeSchema, visibleIf);
							if (visible)
							{
								string enumerationValue = XmlWithSchemaDocument.GetEnumerationValue(xmlSchemaEnumerationFacet);
								this.enumCheckedListBox.Items.Add(enumerationValue);
								// A value is ticked when the node text holds it as a whole item
								// followed by ';', matching the format produced by Text.
								if (node != null && (";" + node.InnerText).Contains(";" + enumerationValue + ";"))
								{
									// Example: node text "A;B;" becomes ";A;B;", which contains
									// ";B;", so B is ticked, while a value AB is not, because
									// ";AB;" does not occur.
									this.enumCheckedListBox.Items[itemIndex].Checked = true;
								}
								itemIndex++;
							}
						}
					}
				}
			}
			this.AdjustHeightHelper();
		}
		protected void Fill(XmlNodeCM node, string data)
		{
			// Splits the ';'-joined data into whole values and drops empty parts, so "A;B;" gives
			// A and B; ticking then needs an exact match against this list instead of the
			// substring test used by the node overload.
			List<string> checkedItems = new List<string>(data.Split(new char[]
			{
				';'
			}, StringSplitOptions.RemoveEmptyEntries));
			this.enumCheckedListBox.Items.Clear();
			XmlSchemaSimpleType xmlSchemaSimpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(this.nodeSchema);
			if (xmlSchemaSimpleType != null)
			{
				XmlSchemaSimpleTypeRestriction xmlSchemaSimpleTypeRestriction = xmlSchemaSimpleType.Content as XmlSchemaSimpleTypeRestriction;
				XmlSchemaSimpleTypeList xmlSchemaSimpleTypeList = xmlSchemaSimpleType.Content as XmlSchemaSimpleTypeList;
				if (xmlSchemaSimpleTypeList != null)
				{
					xmlSchemaSimpleTypeRestriction = (xmlSchemaSimpleTypeList.BaseItemType.Content as XmlSchemaSimpleTypeRestriction);
				}
				if (xmlSchemaSimpleTypeRestriction != null)
				{
					int itemIndex = 0;
					foreach (XmlSchemaObject facetObject in xmlSchemaSimpleTypeRestriction.Facets)
					{
						XmlSchemaFacet xmlSchemaFacet = (XmlSchemaFacet)facetObject;
						XmlSchemaEnumerationFacet xmlSchemaEnumerationFacet = xmlSchemaFacet as XmlSchemaEnumerationFacet;
						if (xmlSchemaEnumerationFacet != null)
						{
							XmlAttribute xmlAttribute = null;
							if (xmlSchemaEnumerationFacet.UnhandledAttributes != null)
							{
                                xmlAttribute = Array.Find<XmlAttribute>(xmlSchemaEnumerationFacet.UnhandledAttributes, delegate(XmlAttribute attr)
								{
									return attr.Name.ToLower() == ("Lanlara:VisibleIf").ToLower();
								});
							}
							string visibleIf = (xmlAttribute != null) ? xmlAttribute.Value : null;
							bool visible = string.IsNullOrEmpty(visibleIf) || XmlWithSchemaDocument.CheckVisibleIf(node, this.nodeSchema, visibleIf);
							if (visible)
							{
								string enumerationValue = XmlWithSchemaDocument.GetEnumerationValue(xmlSchemaEnumerationFacet);
								this.enumCheckedListBox.Items.Add(enumerationValue);
								if (checkedItems.Contains(enumerationValue))
								{
									this.enumCheckedListBox.Items[itemIndex].Checked = true;
								}
								itemIndex++;
							}
						}
					}
				}
			}
			this.AdjustHeightHelper();
		}
		/// <summary>
		/// Appends each string and applies the flag at the same index when one exists, so flags
		/// beyond the item count are ignored and items past the flag count stay unticked.
		/// </summary>
		public void Fill(List<string> items, List<bool> checkedFlags)
		{
			for (int i = 0; i < items.Count; i++)
			{
				this.enumCheckedListBox.Items.Add(items[i]);
				if (i < checkedFlags.Count)
				{
					this.enumCheckedListBox.Items[i].Checked = checkedFlags[i];
				}
			}
			this.AdjustHeightHelper();
		}
		private void AdjustHeightHelper()
		{
			// Sizing to content happens only while the OK button is shown; otherwise the list
			// keeps its current size.
			if (this.ShowOKButton)
			{
				int itemsHeight = this.enumCheckedListBox.ItemHeight * this.enumCheckedListBox.Items.Count;
				// Adds the list's frame (outer height minus client height) to the item rows.
				// Example: item height 15, 10 items and a 4-pixel frame give 154; anything above
				// 400 is capped at 400.
				int listHeight = itemsHeight + this.enumCheckedListBox.Height - this.enumCheckedListBox.ClientSize.Height;
				if (listHeight > 400)
				{
					listHeight = 400;
				}
				this.enumCheckedListBox.Height = listHeight;
				// The control grows to hold the list, the button and 5 pixels of spacing, and the
				// button is placed 2 pixels under the list.
				base.Height = this.enumCheckedListBox.Height + this.btnOK.Height + 5;
				this.btnOK.Top = this.enumCheckedListBox.Top + this.enumCheckedListBox.Height + 2;
			}
		}
		public void AdjustHeight()
		{
			// Works the other way from the helper: the list gets the control height minus the
			// button (when shown) and 5 pixels, e.g. 295 - 23 - 5 = 267.
			this.enumCheckedListBox.Height = base.Height - ((!this.ShowOKButton) ? 0 : this.btnOK.Height) - 5;
		}
		private void btnOK_Click(object sender, EventArgs e)
		{
			// When Tag holds a Windows Forms editor service, as for a type-editor drop-down, the
			// service closes the drop-down; otherwise the control just hides itself.
			if (base.Tag is IWindowsFormsEditorService)
			{
				((IWindowsFormsEditorService)base.Tag).CloseDropDown();
				return;
			}
			base.Hide();
		}
		private void enumCheckedListBox_CheckedChanged(object sender, NListBoxItemCheckEventArgs e)
		{
			if (this.ValueChanged != null)
			{
				this.ValueChanged(this);
			}
		}
		public override string Text
		{
			get
			{
				StringBuilder stringBuilder = new StringBuilder();
				// Each checked item is written followed by ';', so ticks on A and B give "A;B;"
				// and no ticks give an empty string; the node-based Fill matches against this
				// format.
				foreach (object value in (object[])this.enumCheckedListBox.CheckedItems)
				{
					stringBuilder.Append(value + ";");
				}
				return stringBuilder.ToString();
			}
		}
		public bool ShowOKButton
		{
			get
			{
				return this.btnOK.Visible;
			}
			set
			{
				this.btnOK.Visible = value;
				this.AdjustHeight();
			}
		}
		/// <summary>
		/// Hides the base Size so that resizing through this type also refits the list; setting
		/// Size through a Control reference does not run AdjustHeight.
		/// </summary>
		public new Size Size
		{
			get
			{
				return base.Size;
			}
			set
			{
				base.Size = value;
				this.AdjustHeight();
			}
		}
		public delegate void ValueChangedHandler(object sender);
    }
}
