/*
 * Shows every condition in Condition.AllConditions as a drop-down checklist that edits a
 * ConditionFlags value with three states: Checked for true, Indeterminate for false, Unchecked for
 * absent. The constructor fills the list and marks the conditions already in the flags. Each click
 * cycles Checked, then Indeterminate, then Unchecked. Reading CurrentConditions rebuilds the flags
 * from the marked items. OK closes the drop-down through the editor service held in Tag.
 */
using Nevron.UI;
using System;
using System.Windows.Forms;

namespace Lanlara.TemplateUnipos
{
	public partial class ConditionsControl : UserControl
	{
		private TemplateLineProperty.ConditionFlags conditions;
		
		#region Constructors
		public ConditionsControl(TemplateLineProperty.ConditionFlags fl)
		{
			InitializeComponent();
			
			foreach (var c in Condition.AllConditions)
			{
				checkedListBox1.Items.Add(c);
			}
			
			conditions = fl;
			foreach (var cond in fl.Conditions)
			{
				CheckCondition(cond);
			}
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Matches by ID and ignores conditions not in the list. The handler is detached so the
		/// click cycle does not replace the requested state; for example, setting Indeterminate on
		/// an Unchecked item would otherwise become Checked.
		/// </summary>
		private void CheckCondition(Lanlara.Xml.Pair<Condition, bool?> cond)
		{
			int index = 0;
			checkedListBox1.ItemCheck -= checkedListBox1_ItemCheck;
			foreach(Condition c in checkedListBox1.Items)
			{
				if (cond.First.ID == c.ID)
				{
					// A null flag and true both show as Checked; only false shows as Indeterminate,
					// which the getter reads back as false.
					checkedListBox1.SetItemCheckState(index, (cond.Second == null || (bool)cond.Second)? CheckState.Checked: CheckState.Indeterminate);
					checkedListBox1.ItemCheck += checkedListBox1_ItemCheck;
					return;
				}
				index++;
			}
			checkedListBox1.ItemCheck += checkedListBox1_ItemCheck;
		}
		#endregion Methods

		#region Events handlers
		/// <summary>
		/// Tag must hold the IWindowsFormsEditorService that opened this control.
		/// </summary>
		void btnOK_Click(object sender, EventArgs e)
		{
			((System.Windows.Forms.Design.IWindowsFormsEditorService)this.Tag).CloseDropDown();
		}
		
		void checkedListBox1_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			switch (e.CurrentValue)
			{
				case CheckState.Checked:
					e.NewValue = CheckState.Indeterminate; break;
				case CheckState.Indeterminate:
					e.NewValue = CheckState.Unchecked;
					break;
				case CheckState.Unchecked:
					e.NewValue = CheckState.Checked;
					break;
			}
		}
		#endregion Events handlers

		#region Properties
		/// <summary>
		/// Each read clears and refills the same ConditionFlags object that was passed in.
		/// CheckedIndices also includes Indeterminate items, which are stored as false. Each entry
		/// is a new Condition built from the ID and description with an empty third argument.
		/// </summary>
		public TemplateLineProperty.ConditionFlags CurrentConditions
		{
			get
			{
				conditions.Conditions.Clear();
				foreach (int index in checkedListBox1.CheckedIndices)
				{
					Condition cond = (Condition)checkedListBox1.Items[index];
					bool isChecked = checkedListBox1.GetItemCheckState(index) == CheckState.Checked;
					conditions.Conditions.Add(new Lanlara.Xml.Pair<Condition, bool?>(new Condition(cond.ID, cond.Description, ""), isChecked));
				}
				return conditions;
			}
			set
			{
				this.conditions = value;
			}
		}
		#endregion Properties
	}
}
