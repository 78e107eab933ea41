/*
 * Adapts the stock collection editor dialog for conditions. When the form loads, its controls are
 * found by type name and by their text in any known language; it then relabels them in the current
 * language, disables the add, remove and move buttons, and keeps the list box and property grid.
 * List selection, grid selection, mouse-up in the grid and form resizing all call
 * SetCommentForConditionDescription. While the condition description item is selected, that method
 * puts the full description into the grid's help panel and into a tooltip. Grid value edits are
 * passed on through the static PropertyValueChangedInCollection event. BooleanTypeConverter shows
 * booleans as the localized Yes or No.
 */
using Nevron.UI;
using Nevron.UI.WinForm.Controls;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Lanlara.Xml;
using System.Collections.Generic;
using System.Reflection;

namespace Lanlara.TemplateUnipos
{
	class ConditionsCollectionEditor : CollectionEditor
	{
		
		#region Events define
		/// <summary>
		/// Обработчик события при изменении значения свойства объекта, находящегося в коллекции
		/// </summary>
		public delegate void PropertyValueChangedEventHandlerInCollection(object sender, PropertyValueChangedEventArgs e);
		/// <summary>
		/// Static, so one handler list serves every editor instance, and subscribers hear edits
		/// from any open editor.
		/// </summary>
		private static PropertyValueChangedEventHandlerInCollection propertyValueChangedInCollection;
		public static event PropertyValueChangedEventHandlerInCollection PropertyValueChangedInCollection
		{
			// Lock-free add: the new handler is combined onto a snapshot, and the loop retries
			// whenever another thread replaced the field between the read and CompareExchange.
			add
			{
				PropertyValueChangedEventHandlerInCollection currentHandlers = propertyValueChangedInCollection;
				PropertyValueChangedEventHandlerInCollection expectedHandlers;
				do
				{
					expectedHandlers = currentHandlers;
					PropertyValueChangedEventHandlerInCollection newHandlers = (PropertyValueChangedEventHandlerInCollection)Delegate.Combine(expectedHandlers, value);
					currentHandlers = System.Threading.Interlocked.CompareExchange<PropertyValueChangedEventHandlerInCollection>(ref propertyValueChangedInCollection, newHandlers, expectedHandlers);
				} while (expectedHandlers != currentHandlers);
			}
			// Same retry loop for removal; removing a handler that is not in the list stores the
			// list unchanged and exits after one pass.
			remove
			{
				PropertyValueChangedEventHandlerInCollection currentHandlers = propertyValueChangedInCollection;
				PropertyValueChangedEventHandlerInCollection expectedHandlers;
				do
				{
					expectedHandlers = currentHandlers;
					PropertyValueChangedEventHandlerInCollection newHandlers = (PropertyValueChangedEventHandlerInCollection)Delegate.Remove(expectedHandlers, value);
					currentHandlers = System.Threading.Interlocked.CompareExchange<PropertyValueChangedEventHandlerInCollection>(ref propertyValueChangedInCollection, newHandlers, expectedHandlers);
				} while (expectedHandlers != currentHandlers);
			}
		}
		#endregion Events define
		
		#region Fields
		/// <summary>
		/// One tooltip is reused; its heading and content are rewritten on every update.
		/// </summary>
		private readonly NTooltip toolTipGrid = new NTooltip();
		private ListBox listBox;
		private PropertyGrid propertyGrid;
		/// <summary>
		/// The grid child whose type is named DocComment, holding the help panel; docDescription is
		/// the child of it whose text matches the description, found lazily.
		/// </summary>
		private Control docComment;
		private Control docDescription;
		#endregion Fields
		
		#region Constructors
		public ConditionsCollectionEditor(Type t) : base(t)
		{
		}	

		#endregion Constructors
			
		#region Methods
		/// <summary>
		/// A new form may be created more than once per editor, so handlers on the previous grid
		/// and description control are detached and the references cleared before the new form's
		/// controls are found.
		/// </summary>
		protected override CollectionForm CreateCollectionForm()
		{
			if (this.propertyGrid != null)
			{
				propertyGrid.PropertyValueChanged -= propertyGrid_PropertyValueChanged;
				propertyGrid.MouseUp -= propertyGrid_MouseUp;
				propertyGrid = null;
			}
			this.docComment = null;
			if (this.docDescription != null)
			{
				this.docDescription.MouseHover -= docDescription_MouseHover;
				this.docDescription = null;
			}
			this.listBox = null;
			CollectionForm collform = base.CreateCollectionForm();
			collform.Load += (d, e) =>
			{
				collform.HelpButton = false;
				collform.Text = Lanlara.Xml.Messages.Get("ConditionsValueTemplatePlugin");
				// Unattached placeholders keep the closures below from touching null when a
				// control is not matched; disabling them then has no visible effect.
				Label propertiesLabel = new Label();
				Control addButton = new Control();
				Control removeButton = new Control();
				Control upButton = new Control();
				Control downButton = new Control();
				// Stock control text may be in any language, so every language's text is collected
				// and a control matches if its text equals any of them.
				List<string> addButtonText = new List<string>();
				List<string> removeButtonText = new List<string>();
				List<string> membersLabelText = new List<string>();
				List<string> propertiesLabelText = new List<string>();
				List<string> upButtonText = new List<string>();
				List<string> downButtonText = new List<string>();
				foreach (string lng in Lanlara.Xml.Messages.Languages)
				{
					addButtonText.Add(Lanlara.Xml.Messages.Get2("AddTemplateUnipos", lng));
					removeButtonText.Add(Lanlara.Xml.Messages.Get2("RemoveTemplateUnipos", lng));
					membersLabelText.Add(Lanlara.Xml.Messages.Get2("MembersTemplateUnipos", lng));
					propertiesLabelText.Add(Lanlara.Xml.Messages.Get2("PropertiesTemplateUnipos", lng));
					upButtonText.Add(Lanlara.Xml.Messages.Get2("MoveUpTemplateUnipos", lng));
					downButtonText.Add(Lanlara.Xml.Messages.Get2("MoveDownTemplateUnipos", lng));
				}
				foreach (Control formControl in collform.Controls)
				{
					foreach (Control control in formControl.Controls)
					{
						// The full type name is compared as a string, so only that exact type
						// matches and subclasses do not.
						if (control.GetType().ToString() == "System.Windows.Forms.Label" && membersLabelText.Contains(control.Text))
						{
							control.Text = Lanlara.Xml.Messages.Get("MembersTemplateUnipos");
						}
						if (control.GetType().ToString() == "System.Windows.Forms.Label")
						{
							foreach (string plabel in propertiesLabelText)
							{
								// Contains rather than equality, because the label may hold more
								// than the bare word.
								if (control.Text.Contains(plabel))
								{
									propertiesLabel = (Label)control;
									propertiesLabel.Text = Lanlara.Xml.Messages.Get("PropertiesTemplateUnipos");
									break;
								}
							}
						}
						// The up and down buttons are matched by AccessibleName rather than Text.
						if (control.GetType().ToString() == "System.Windows.Forms.Button" && upButtonText.Contains(control.AccessibleName))
						{
							upButton = control;
							upButton.Enabled = false;
						}
						if (control.GetType().ToString() == "System.Windows.Forms.Button" && downButtonText.Contains(control.AccessibleName))
						{
							downButton = control;
							downButton.Enabled = false;
						}
						if (control.GetType().ToString() == "System.Windows.Forms.TableLayoutPanel")
						{
							foreach (Control panelControl in control.Controls)
							{
								// The split button is a nested type of CollectionEditor, so it can
								// only be matched by its type name string.
								if (panelControl.GetType().ToString() == "System.ComponentModel.Design.CollectionEditor+SplitButton" && addButtonText.Contains(panelControl.Text))
								{
									addButton = panelControl;
									addButton.Enabled = false;
									addButton.Text = Lanlara.Xml.Messages.Get("AddTemplateUnipos");
								}
								if (panelControl.GetType().ToString() == "System.Windows.Forms.Button" && removeButtonText.Contains(panelControl.Text))
								{
									removeButton = panelControl;
									removeButton.Enabled = false;
									removeButton.Text = Lanlara.Xml.Messages.Get("RemoveTemplateUnipos");
								}
							}
						}
						if (control.GetType().ToString() == "System.ComponentModel.Design.CollectionEditor+FilterListBox")
						{
							listBox = (ListBox)control;
							// The lambdas capture the local variables rather than their values, so
							// buttons found later in the loop are the ones disabled here; the
							// buttons stay disabled and the label stays plain after every
							// selection change.
							listBox.SelectedIndexChanged += delegate(object sender, EventArgs args) {
							                          propertiesLabel.Text = Lanlara.Xml.Messages.Get("PropertiesTemplateUnipos");
							                          addButton.Enabled = false;
							                          removeButton.Enabled = false;
							                          upButton.Enabled = false;
							                          downButton.Enabled = false;
							                          listBox_SelectedIndexChanged();
							                        };
						}
						// VsPropertyGrid is matched by type name, then cast to PropertyGrid to
						// reach its help panel and events.
						if (control.GetType().ToString() == "System.Windows.Forms.Design.VsPropertyGrid")
						{
							propertyGrid = (PropertyGrid)control;
							foreach (Control gridControl in propertyGrid.Controls)
							{
								if (gridControl.GetType().Name == "DocComment")
								{
									docComment = gridControl;
									break;
								}
							}
							propertyGrid.SelectedGridItemChanged += delegate(object sender, SelectedGridItemChangedEventArgs args) {
							                                 propertiesLabel.Text = Lanlara.Xml.Messages.Get("PropertiesTemplateUnipos");
							                                 addButton.Enabled = false;
							                                 removeButton.Enabled = false;
							                                 upButton.Enabled = false;
							                                 downButton.Enabled = false;
							                                 propertyGrid_SelectedGridItemChanged();
							                               };
							propertyGrid.PropertyValueChanged += propertyGrid_PropertyValueChanged;
							propertyGrid.MouseUp += propertyGrid_MouseUp;
							// The help panel must be visible, or the description pushed into
							// docComment cannot be seen or hovered.
							propertyGrid.HelpVisible = true;
						}
					}
				}
				((Button)collform.AcceptButton).Text = Lanlara.Xml.Messages.Get("DialogOk");
				((Button)collform.CancelButton).Text = Lanlara.Xml.Messages.Get("DialogCancel");
				// Called once on load so the first selected item shows its description without
				// user input.
				listBox_SelectedIndexChanged();
			};
			collform.SizeChanged += new EventHandler(collform_Resize);
			return collform;
		}
		
		/// <summary>
		/// Acts only when the grid holds a Condition and the selected item's label equals the
		/// localized description label. SetComment is found by reflection and called with the title
		/// and full description; the grid is then invalidated so the panel repaints. The tooltip is
		/// set even when the method cannot be found.
		/// </summary>
		private void SetCommentForConditionDescription()
		{
			Condition cond = this.propertyGrid != null ? this.propertyGrid.SelectedObject as Condition : null;
			if (cond != null && this.propertyGrid.SelectedGridItem.Label == Lanlara.Xml.Messages.Get("ConditionDescriptionDescriptionTemplatePlugin"))
			{
				MethodInfo m = this.docComment != null ? this.docComment.GetType().GetMethod("SetComment") : null;
				string str = Condition.GetConditionFullDescription(cond.ID);
				if (m != null)
				{
					m.Invoke(this.docComment, new string[] { Lanlara.Xml.Messages.Get("ConditionDescriptionTemplatePlugin"), str });
					this.propertyGrid.Invalidate();
				}
				SetToolTipOnDescription(Lanlara.Xml.Messages.Get("ConditionDescriptionTemplatePlugin"), str);
			}
		}
		
		/// <summary>
		/// A null text becomes empty. The heading is bolded with markup. The content has CR and LF
		/// trimmed from both ends, is wrapped by WrapText at width 100 with &lt;br/&gt;, and any
		/// remaining CRLF becomes &lt;br/&gt;. The target control is searched for by comparing each
		/// child's Text with the untrimmed text, and only until one is found.
		/// </summary>
		private void SetToolTipOnDescription(string title, string text)
		{
			if (text == null)
			{
				text = "";
			}
			((NImageAndTextItem)this.toolTipGrid.Heading).Text = "<b>" + title + "</b>";
			((NImageAndTextItem)this.toolTipGrid.Content).Text = Lanlara.Xml.Text.WrapText(text.Trim(new char[] { '\r', '\n' }), 100, "<br/>").Replace("\r\n", "<br/>");
			if (this.docComment != null && this.docDescription == null)
			{
				foreach (Control c in this.docComment.Controls)
				{
					if (c.Text == text)
					{
						this.docDescription = c;
						this.docDescription.MouseHover += docDescription_MouseHover;
						break;
					}
				}
			}
			if (this.docDescription != null)
			{
				this.toolTipGrid.SetTooltip(this.docDescription);
			}
		}
		#endregion Methods
		
		#region Events handlers
		/// <summary>
		/// On every resize the description and tooltip are written again.
		/// </summary>
		void collform_Resize(object sender, EventArgs e)
		{
			this.SetCommentForConditionDescription();
		}
		
		/// <summary>
		/// Forwards the grid's event with this editor, not the grid, as sender.
		/// </summary>
		void propertyGrid_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
		{
			if(propertyValueChangedInCollection != null) { propertyValueChangedInCollection(this, e); }
		}
		
		void listBox_SelectedIndexChanged()
		{
			this.SetCommentForConditionDescription();
		}
		
		void propertyGrid_SelectedGridItemChanged()
		{
			this.SetCommentForConditionDescription();
		}
		
		void propertyGrid_MouseUp(object sender, MouseEventArgs e)
		{
			this.SetCommentForConditionDescription();
		}
		
		/// <summary>
		/// Each hover rebuilds the tooltip from the grid's current object; when that object is not
		/// a Condition, the tooltip is removed.
		/// </summary>
		void docDescription_MouseHover(object sender, EventArgs e)
		{
			Condition cond = this.propertyGrid.SelectedObject as Condition;
			if (cond != null)
			{
				string str = Condition.GetConditionFullDescription(cond.ID);
				SetToolTipOnDescription(Lanlara.Xml.Messages.Get("ConditionDescriptionTemplatePlugin"), str);
			}
			else
			{
				this.toolTipGrid.RemoveTooltip();
			}
		}
		#endregion Events handlers
	}
	
	/// <summary>
	/// ConvertTo ignores destType and always returns the localized word. ConvertFrom gives true
	/// only for an exact match with the localized Yes, so any other text gives false.
	/// </summary>
	class BooleanTypeConverter : BooleanConverter
	{
		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
		{
			return Lanlara.Xml.Messages.Get((bool)value ? "Yes" : "No");
		}

		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			return (string)value == Lanlara.Xml.Messages.Get("Yes");			
		}
	}
}
