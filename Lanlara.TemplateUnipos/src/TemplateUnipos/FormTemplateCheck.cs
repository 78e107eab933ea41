/*
 * Provides a modal editor for a text template. The template is either edited as raw template text
 * in a rich text box (advanced mode, with the check box ticked), or kept as a Template model of
 * lines and items. In the model mode the box shows the model rendered and the property grid shows
 * the selected line. DoModal loads the messages and plug-in settings, builds the view from
 * templateString according to LastEditMode, shows the form, and on OK stores the final text back
 * in templateString and saves the settings. In model mode the edit buttons change the model and
 * call RefreshText to redraw the box, while SelectionChanged maps the caret to a template line and
 * item and repaints the highlights. Preview and printing turn the lines into a bitmap, using font
 * resources or a printer wrapper as fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lanlara.ConfigMaster.Automation;
using Lanlara.ConfigMaster;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;
using System.Drawing.Printing;
using System.IO;
using Lanlara.TemplateMidedex;


namespace Lanlara.TemplateUnipos
{
	/// <summary>
	/// Implements CustomDialog, so a host sets Document, Params, Node and Value and then calls
	/// DoModal, which returns whether the user accepted the edits.
	/// </summary>
	public class FormTemplateCheck : LocalizableDialog, CustomDialog
	{
		#region Static fields

		/// <summary>
		/// Loaded through the document's database connection in LoadMessages, before the dialog
		/// shows any message.
		/// </summary>
		private const string messagesFileName = "Messages_TemplateUniposPlugIn.xml";

		#endregion
		#region Private fields

		/// <summary>
		/// Background of the whole current template line; HighlightItem's restore also paints the
		/// item back in this colour.
		/// </summary>
		private readonly Color highlighLineColor = Color.LightGray;
		/// <summary>
		/// Background of the current item inside the highlighted line.
		/// </summary>
		private readonly Color highlighItemColor = Color.DarkGray;
        private Template template;
        /// <summary>
        /// Line last copied or cut; a non-null value is what enables the paste button when leaving
        /// advanced mode.
        /// </summary>
        private TemplateLine copyLine;

        /// <summary>
        /// Character offset where the current line's highlight starts; item positions are added to
        /// it, and only HighlightLine(false) updates it.
        /// </summary>
        private int currentLineStartCharIndex;

		/// <summary>
		/// Box line index after the template's normalization, used by HighlightLine as the first
		/// box line of the current template line.
		/// </summary>
		private int currentRichBoxLineIndex;
		/// <summary>
		/// An index equal to or past template.Lines.Count means no current line, which is why every
		/// use checks it against Count first.
		/// </summary>
		private int currentTemplateLineIndex;
		private int currentTemplateItemIndex;
        
		/// <summary>
		/// Colours read from the line range before it is highlighted, so HighlightLine(true) can
		/// paint them back.
		/// </summary>
		private Color savedForegroundColor;
		private Color savedBackgroundColor;
		/// <summary>
		/// Set while this code moves the selection or rewrites the box, so SelectionChanged ignores
		/// the events those changes raise.
		/// </summary>
		private bool inSelectionEventFlag;

        /// <summary>
        /// Template text shared by Value, Fill, CreateTemplate and the join steps; which source
        /// last wrote it depends on the mode.
        /// </summary>
        private string templateString;
        private XmlNodeCM node;
		private string parameters;
		private XmlWithSchemaDocument document;
        /// <summary>
        /// True while a line highlight is drawn; HighlightLine(true) does nothing when it is false,
        /// so repeated restores are harmless.
        /// </summary>
        private bool isLineHighlighted;
        #endregion

        #region Constructors
        public FormTemplateCheck()
		{
			InitializeComponent();
			if (!DesignMode)
			{
				Localize();
			}
			// The conditions collection editor raises its own static event, so edits made inside
			// it also redraw the text like grid edits do.
			ConditionsCollectionEditor.PropertyValueChangedInCollection += propertyGrid_PropertyValueChanged;
		}

		/// <summary>
		/// Builds the editor directly from a node; without a TemplateBody child the text, Value and
		/// model are left unset.
		/// </summary>
		public FormTemplateCheck(XmlNodeCM node)
        {
			InitializeComponent();
			Localize();
			ConditionsCollectionEditor.PropertyValueChangedInCollection += propertyGrid_PropertyValueChanged;
			XmlNodeCM body = XmlWithSchemaDocument.GetChildByName(node, "TemplateBody");
			if (body != null)
			{
				Value = body.InnerText;
				// LastEditMode 0 is advanced mode, where the raw text is shown as is; any other
				// value parses it into the model.
				if (TemplatePluginSettings.LastEditMode == 0)
				{
					templateRichTextBox.Text = Value;
				}
				else
				{
					Fill(body.InnerText);
					// After Fill, map the normalized box line to a template line, then take that
					// line's current item, or 0 when there is no line.
					currentTemplateLineIndex = template.RichBoxTextLineIndexToTemplateLineIndex(currentRichBoxLineIndex);
					currentTemplateItemIndex = (currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex].CurrentItemIndex : 0;
					HighlightLine(false);
					HighlightItem(false);
				}
			}
		}
		#endregion
		#region Events

		/// <summary>
		/// Reacts only in model mode. A move to another box line restores the old highlights before
		/// the indices change, because the restore paints the range computed from the old indices.
		/// A move within the line only moves the item highlight.
		/// </summary>
		private void templateRichTextBox_SelectionChanged(object sender, EventArgs e)
		{
			if (!advancedModeCheckBox.Checked)
			{
				int lineIndex = templateRichTextBox.GetLineFromCharIndex(templateRichTextBox.GetFirstCharIndexOfCurrentLine());
				if (lineIndex != currentRichBoxLineIndex && !inSelectionEventFlag)
				{
					// рамка была перемещена на другую строку
					inSelectionEventFlag = true;
					HighlightLine(true);
					// Recomputed from the caret and normalized by the template before mapping, so
					// the index names the first box line that HighlightLine will paint.
					currentRichBoxLineIndex = template.RichBoxTextLineIndexNormalize(templateRichTextBox.GetLineFromCharIndex(templateRichTextBox.GetFirstCharIndexOfCurrentLine()));
					currentTemplateLineIndex = template.RichBoxTextLineIndexToTemplateLineIndex(currentRichBoxLineIndex);
					propertyGrid.SelectedObject = (currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex] : null;
					propertyGrid.ExpandAllGridItems();
					// This call sets currentLineStartCharIndex for the new line, which the item
					// offset below depends on, so it must run before SetCurrentItem.
					HighlightLine(false);
					if (currentTemplateLineIndex < template.Lines.Count)
					{
						// The caret's offset inside the line picks the item; for example, a line
						// starting at char 120 with the caret at 127 passes 7.
						template.Lines[currentTemplateLineIndex].SetCurrentItem(templateRichTextBox.SelectionStart - currentLineStartCharIndex);
						currentTemplateItemIndex = template.Lines[currentTemplateLineIndex].CurrentItemIndex;
					}
					HighlightItem(false);
					// Remove block is offered only when the current line belongs to a block that
					// has a start line.
					removeBlockButton.Enabled = (currentTemplateLineIndex < template.Lines.Count) && (template.Lines[currentTemplateLineIndex].Block != null) && (template.Lines[currentTemplateLineIndex].Block.BlockStart != null);
					inSelectionEventFlag = false;
				}
				else
				{
					if (!inSelectionEventFlag)
					{
						// рамка была перемещена внутри строки
						inSelectionEventFlag = true;
						HighlightItem(true);
						if (currentTemplateLineIndex < template.Lines.Count)
						{
							template.Lines[currentTemplateLineIndex].SetCurrentItem(templateRichTextBox.SelectionStart - currentLineStartCharIndex);
							currentTemplateItemIndex = template.Lines[currentTemplateLineIndex].CurrentItemIndex;
						}
						HighlightItem(false);
						propertyGrid.SelectedObject = (currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex] : null;
						propertyGrid.ExpandAllGridItems();
						inSelectionEventFlag = false;
					}
				}
			}
		}

		/// <summary>
		/// Toggles between raw text (checked) and model editing. Model tools are enabled only while
		/// unchecked, and the box is editable only while checked. Entering model mode re-parses the
		/// box text, and leaving it writes the model's template text into the box. Each switch
		/// stores the new mode in LastEditMode, 0 for advanced and 1 for the model.
		/// </summary>
		private void advancedModeCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			propertyGrid.Enabled = !advancedModeCheckBox.Checked;
			addLineButton.Enabled = !advancedModeCheckBox.Checked;
			addItemButton.Enabled = !advancedModeCheckBox.Checked;
			removeLineButton.Enabled = !advancedModeCheckBox.Checked;
			removeItemButton.Enabled = !advancedModeCheckBox.Checked;
			templateRichTextBox.ReadOnly = !advancedModeCheckBox.Checked;
			addBlockButton.Enabled = !advancedModeCheckBox.Checked;
			removeBlockButton.Enabled = !advancedModeCheckBox.Checked;
			copyLineButton.Enabled = !advancedModeCheckBox.Checked;
			cutLineButton.Enabled = !advancedModeCheckBox.Checked;
			pasteLineButton.Enabled = !advancedModeCheckBox.Checked && (copyLine != null);
			if (!advancedModeCheckBox.Checked)
			{
				templateString = "";
				// Lines are joined with CRLF and the last CRLF dropped: "A","B" gives "A\r\nB". A
				// single empty line gives "\r\n", which is not over 2 chars and stays.
				foreach (string textLine in templateRichTextBox.Lines)
				{
					templateString += (textLine + "\r\n");
				}
				if (templateString.Length > 2)
				{
					templateString = templateString.Substring(0, templateString.Length - 2);
				}
                // Reset before Fill, which binds the property grid to
                // Lines[currentTemplateLineIndex].
                currentTemplateLineIndex = 0;
                currentTemplateItemIndex = 0;
				Fill(templateString);
                TemplatePluginSettings.LastEditMode = 1;
			}
			else
			{
				// With the check box just ticked, this writes the model's template text into the
				// now editable box.
				RefreshText();
				templateRichTextBox.SelectionStart = templateRichTextBox.GetFirstCharIndexFromLine(currentTemplateLineIndex);
				TemplatePluginSettings.LastEditMode = 0;
			}
			// Runs after Fill has rebuilt the model and box, so the highlights are drawn against
			// the new text.
			if (!advancedModeCheckBox.Checked)
			{
				currentTemplateLineIndex = template.RichBoxTextLineIndexToTemplateLineIndex(currentRichBoxLineIndex);
				currentTemplateItemIndex = (currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex].CurrentItemIndex : 0;
				HighlightLine(false);
				HighlightItem(false);
			}
		}

		/// <summary>
		/// Also called with null arguments when the conditions profile changes. The box is
		/// re-rendered first, then the indices are re-derived, since the redraw can shift where
		/// lines start.
		/// </summary>
		private void propertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
		{
			RefreshText();
			if (template != null)
			{
                currentTemplateLineIndex = template.RichBoxTextLineIndexToTemplateLineIndex(currentRichBoxLineIndex);
                currentTemplateItemIndex = (currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex].CurrentItemIndex : 0;
			}
		}

		private void printButton_Click(object sender, EventArgs e)
		{
			// The print dialog picks the printer; Print then raises PrintPage, which draws the
			// template bitmap.
			if (printDialog1.ShowDialog() == DialogResult.OK)
			{
				printDocument1.Print();
			}
		}

		private void addLineButton_Click(object sender, EventArgs e)
		{
            // The new "..." line is added relative to the current line, or with null when there is
            // no current line.
            template.AddLine((currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex] : null,
				new TemplateLine("..."));
			RefreshText();
		}

		private void addItemButton_Click(object sender, EventArgs e)
		{
			if (currentTemplateLineIndex < template.Lines.Count)
			{
				template.Lines[currentTemplateLineIndex].AddItem(new TemplateItemProperty("..."));
				RefreshText();
			}
		}

		/// <summary>
		/// Removes the current item of the current line. The highlights are restored first, while
		/// the indices still match the text in the box.
		/// </summary>
		private void removeItemButton_Click(object sender, EventArgs e)
		{
			if (template.Lines.Count > 0)
			{
				HighlightLine(true);
				HighlightItem(true);
				if (currentTemplateItemIndex < template.Lines[currentTemplateLineIndex].ItemsProperty.Count)
                {
					template.Lines[currentTemplateLineIndex].ItemsProperty.RemoveAt(currentTemplateItemIndex);
				}
				if (currentTemplateItemIndex >= template.Lines[currentTemplateLineIndex].ItemsProperty.Count)
                {
                    currentTemplateItemIndex = template.Lines[currentTemplateLineIndex].ItemsProperty.Count - 1;
				}
				// Indices are re-derived from the box line before the text is redrawn and
				// highlighted again.
				currentTemplateLineIndex = template.RichBoxTextLineIndexToTemplateLineIndex(currentRichBoxLineIndex);
				currentTemplateItemIndex = template.Lines[currentTemplateLineIndex].CurrentItemIndex;
                
				RefreshText();
                
				HighlightLine(false);
				HighlightItem(false);
			}
		}

		/// <summary>
		/// Both highlights are restored before the model changes and painted again at the end, even
		/// when there were no lines to remove.
		/// </summary>
		private void removeLineButton_Click(object sender, EventArgs e)
		{
			HighlightLine(true);
			HighlightItem(true);
			if (template.Lines.Count > 0)
			{
				template.RemoveLine(template.Lines[currentTemplateLineIndex]);
				if (currentTemplateLineIndex >= template.Lines.Count)
				{
					currentTemplateLineIndex = template.Lines.Count - 1;
				}

                currentTemplateLineIndex = template.RichBoxTextLineIndexToTemplateLineIndex(currentRichBoxLineIndex);
                currentTemplateItemIndex = (currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex].CurrentItemIndex : 0;

				// With the last line gone, the grid is cleared so it no longer edits a line that
				// is out of the model.
				if (template.Lines.Count == 0)
				{
					propertyGrid.SelectedObject = null;

				}
				RefreshText();
			}
			HighlightLine(false);
			HighlightItem(false);
		}

		/// <summary>
		/// The user picks a terminal node from the bound document; its values are copied into the
		/// conditions and the text is re-rendered with them.
		/// </summary>
		private void loadConditionsFromDocumentButton_Click(object sender, EventArgs e)
		{
			SelectTerminalForm form = new SelectTerminalForm(document);
			if ((form.ShowDialog() == DialogResult.OK) && (form.SelectedTerminal != null))
			{
				FillConditionsValueFromDocument(form.SelectedTerminal);
				RefreshText();
			}
		}

		private void viewTemplateButton_Click(object sender, EventArgs e)
		{
			// In advanced mode the model is rebuilt from the box text first, so the preview shows
			// unsaved raw edits; this replaces the model.
			if (advancedModeCheckBox.Checked)
			{
				templateString = "";
				foreach (string textLine in templateRichTextBox.Lines)
				{
					templateString += (textLine + "\r\n");
				}
				if (templateString.Length > 2)
				{
					templateString = templateString.Substring(0, templateString.Length - 2);
				}
				ParseText(templateString);
			}
			ViewTemplateDialog form = new ViewTemplateDialog(GetTemplateAsImage(template.Lines));
			form.ShowDialog();
		}

		private void copyLineButton_Click(object sender, EventArgs e)
		{
			if (currentTemplateLineIndex < template.Lines.Count)
			{
				// The line is kept by reference; each paste adds a copy of it.
				copyLine = template.Lines[currentTemplateLineIndex];
				pasteLineButton.Enabled = true;
			}
		}

		private void cutLineButton_Click(object sender, EventArgs e)
		{
			if (currentTemplateLineIndex < template.Lines.Count)
			{
				// Kept before removal; the remove handler restores and repaints the highlights and
				// re-derives the indices.
				copyLine = template.Lines[currentTemplateLineIndex];
				removeLineButton_Click(sender, e);
                pasteLineButton.Enabled = true;
            }
		}

		private void pasteLineButton_Click(object sender, EventArgs e)
		{
			if (copyLine != null)
			{
				// The pasted line is parsed anew from the copied line's template text, with
				// trailing CR and LF characters trimmed off.
				template.AddLine((currentTemplateLineIndex < template.Lines.Count) ? template.Lines[currentTemplateLineIndex] : null, new TemplateLine(copyLine.GetTemplateText().TrimEnd('\r', '\n')));
				RefreshText();
			}
		}

		private void addBlockButton_Click(object sender, EventArgs e)
		{
            // The block is added around the current line, or with null when there is none.
            template.AddBlock(currentTemplateLineIndex < template.Lines.Count ? template.Lines[currentTemplateLineIndex] : null);
            RefreshText();
		}

		private void removeBlockButton_Click(object sender, EventArgs e)
		{
            if (currentTemplateLineIndex < template.Lines.Count)
			{
				// Removes the block the current line belongs to; removeBlockButton is enabled in
				// SelectionChanged only when that block has a start.
				template.RemoveBlock(template.Lines[currentTemplateLineIndex].Block);
				RefreshText();
			}
		}

		private void conditionsProfilesComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Switching the profile changes the condition values used to render the text, so the
			// text is redrawn; a change to no selection (a profile removed) is ignored.
			if (conditionsProfilesComboBox.SelectedItem != null)
			{
				TemplatePluginSettings.ChangeConditionsGroup((string)conditionsProfilesComboBox.SelectedItem);
				propertyGrid_PropertyValueChanged(null, null);
			}
		}

		private void addGroupConditionButton_Click(object sender, EventArgs e)
		{
			// The input box starts empty; Cancel leaves the profiles as they are.
			InputBox inputBox = new InputBox(Messages.Get("NewConditionProfileCaption"), Messages.Get("NewConditionProfileName"), "");
			if (inputBox.ShowDialog() == DialogResult.OK)
			{
				if (TemplatePluginSettings.AddConditionGroup(inputBox.textString))
				{
					conditionsProfilesComboBox.Items.Add(inputBox.textString);
				}
				// The entry is selected even when AddConditionGroup refused it (for example a
				// duplicate name), so an existing profile of that name becomes current. The combo box
				// gives each added string as an NListBoxItem of that Text.
				foreach (NListBoxItem o in conditionsProfilesComboBox.Items)
				{
					if (o.Text == inputBox.textString)
					{
						conditionsProfilesComboBox.SelectedItem = o;
						break;
					}
				}
			}
		}

		/// <summary>
		/// The profile is removed from the list only when the user confirms and the settings also
		/// remove it. Selecting index 0 afterwards raises SelectedIndexChanged, which switches to
		/// that profile and redraws the text.
		/// </summary>
		private void removeGroupConditionButton_Click(object sender, EventArgs e)
		{
			if ((MessagesGUI.MessageBox(this, string.Format(Messages.Get("ConfirmDelete"), conditionsProfilesComboBox.SelectedItem),
				Messages.Get("Confirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) &&
				TemplatePluginSettings.RemoveConditionsGroup((string)conditionsProfilesComboBox.SelectedItem))
			{
				conditionsProfilesComboBox.Items.Remove(conditionsProfilesComboBox.SelectedItem);
				conditionsProfilesComboBox.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Two checks run in turn. If the box was modified and the form is not closing with OK, Yes
		/// turns the close into OK, No closes without the syntax check, and Cancel keeps the form
		/// open. Then, in advanced mode, text that fails CheckSyntax asks again: Yes closes with OK
		/// anyway and No keeps the form open.
		/// </summary>
		private void FormTemplateCheck_FormClosing(object sender, FormClosingEventArgs e)
		{
			bool needValidation = true;

			if (templateRichTextBox.Modified && (DialogResult != DialogResult.OK))
			{
				DialogResult answer = MessagesGUI.MessageBox(Messages.Get("SaveNewTemplatePlugin"), Messages.Get("Attention"),
					MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
				switch (answer)
				{
					case DialogResult.Yes:
						{
							DialogResult = DialogResult.OK;
							break;
						}
					case DialogResult.No:
						{
							needValidation = false;
							break;
						}
					case DialogResult.Cancel:
						{
							e.Cancel = true;
							needValidation = false;
							break;
						}
				}
			}
			// The box's lines are joined with CRLF before checking (its Text ends lines in a bare LF
			// on Windows and in CRLF under Mono); the same is done when saving.
			if (needValidation && advancedModeCheckBox.Checked && (!Template.CheckSyntax(string.Join("\r\n", templateRichTextBox.Lines))))
			{
				DialogResult answer = MessagesGUI.MessageBox(Messages.Get("SyntaxErrorTemplateUnipos"), Messages.Get("Attention"),
					MessageBoxButtons.YesNo, MessageBoxIcon.Question);
				switch (answer)
				{
					case DialogResult.Yes:
						{
							DialogResult = DialogResult.OK;
							break;
						}
					case DialogResult.No:
						{
							e.Cancel = true;
							break;
						}
				}
			}
		}

        /// <summary>
        /// The chosen font is serialized with BinaryFormatter and stored as hex in UsedFontString;
        /// DoModal reads it back through Settings.CreateFontFromString.
        /// </summary>
        private void fontButton_Click(object sender, EventArgs e)
        {
            FontDialog fontDialog = new FontDialog { Font = templateRichTextBox.Font };
            if (fontDialog.ShowDialog() == DialogResult.OK)
            {
                templateRichTextBox.Font = fontDialog.Font;
                System.Runtime.Serialization.IFormatter serializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                serializer.Serialize(ms, fontDialog.Font);
                ms.Close();
                TemplatePluginSettings.UsedFontString = HexCoder.FromByteToHex(ms.ToArray());
            }
        }
		#endregion

        #region Private methods
        /// <summary>
        /// Replaces the model with one parsed from text, moves the caret to the start and takes
        /// that line's normalized index. It then writes either the template text (advanced) or the
        /// rendered text into the box. The grid is bound to the current line only in model mode and
        /// only when lines exist.
        /// </summary>
        private void Fill(string text)
		{
			ParseText(text);

			HighlightLine(true);
            templateRichTextBox.SelectionStart = 0;
            templateRichTextBox.SelectionLength = 0;
			currentRichBoxLineIndex = template.RichBoxTextLineIndexNormalize(templateRichTextBox.GetLineFromCharIndex(templateRichTextBox.GetFirstCharIndexOfCurrentLine()));
			if (advancedModeCheckBox.Checked)
			{
                CreateTemplate();
            }
			else
			{
				CreateText();
			}
            propertyGrid.SelectedObject = advancedModeCheckBox.Checked || (template.Lines.Count == 0) ? null : template.Lines[currentTemplateLineIndex];
            propertyGrid.ExpandAllGridItems();
            templateRichTextBox.Focus();
		}

		/// <summary>
		/// Redraws the box from the model and keeps the caret offset. The box line index is taken
		/// with the caret at 0. Setting SelectionStart back to the old offset can then raise
		/// SelectionChanged, which in model mode re-derives the line and item from the caret and
		/// repaints.
		/// </summary>
		private void RefreshText()
		{
			HighlightLine(true);
			int oldOffset = templateRichTextBox.SelectionStart;
			templateRichTextBox.SelectionStart = 0;
			templateRichTextBox.SelectionLength = 0;
			// The null check covers calls from the profile combo box before any model exists, as
			// in advanced mode opened with raw text.
			currentRichBoxLineIndex = (template != null) ?
				template.RichBoxTextLineIndexNormalize(templateRichTextBox.GetLineFromCharIndex(templateRichTextBox.GetFirstCharIndexOfCurrentLine())) : 0;
			if (advancedModeCheckBox.Checked)
			{
				CreateTemplate();
			}
			else
			{
				CreateText();
				HighlightLine(false);
			}
            templateRichTextBox.SelectionStart = oldOffset;
            templateRichTextBox.Focus();
		}

		/// <summary>
		/// With isRestore false, paints the current template line; with true, puts back the saved
		/// colours, but only while a highlight is drawn. Drawing is suspended, and the user's
		/// selection is saved and put back in finally. inSelectionEventFlag is forced on and then
		/// returned to its earlier value, so calls made from SelectionChanged keep it set.
		/// </summary>
		private void HighlightLine(bool isRestore)
		{
            if (isLineHighlighted || !isRestore)
            {
                bool saveFlag = inSelectionEventFlag;
                inSelectionEventFlag = true;
                if (!isRestore)
                {
                    currentLineStartCharIndex = templateRichTextBox.GetFirstCharIndexFromLine(currentRichBoxLineIndex);
                }
                int saveSelectionStart = templateRichTextBox.SelectionStart;
                int saveSelectionLength = templateRichTextBox.SelectionLength;
                try
                {
                    ControlHelper.SuspendDrawing(templateRichTextBox);
                    templateRichTextBox.SelectionStart = currentLineStartCharIndex;
                    templateRichTextBox.SelectionLength = 0;
                    if (currentTemplateLineIndex < template.Lines.Count)
                    {
                        // The range covers the line's NumberOfUsedLines box lines, each plus one
                        // char for its break; lengths 10 and 6 give 10+1+6+1 = 18.
                        for (int i = 0; i < template.Lines[currentTemplateLineIndex].NumberOfUsedLines; ++i)
                        {
                            // Box lines past the end of the box are skipped, so a template line
                            // that reaches the last box line cannot overrun it.
                            if (currentRichBoxLineIndex + i < templateRichTextBox.Lines.Length)
                            {
                                templateRichTextBox.SelectionLength += templateRichTextBox.Lines[currentRichBoxLineIndex + i].Length;
                                templateRichTextBox.SelectionLength += 1;
                            }
                        }
                    }
						if (!isRestore)
						{
							// Colours are saved only when painting, so a later restore returns
							// exactly what was there before.
							savedForegroundColor = templateRichTextBox.SelectionColor;
							savedBackgroundColor = templateRichTextBox.SelectionBackColor;
						}
						templateRichTextBox.SelectionBackColor = isRestore ? savedBackgroundColor : highlighLineColor;
						if (isRestore)
						{
							templateRichTextBox.SelectionColor = savedForegroundColor;
						}
                    }
                finally
                {
                    templateRichTextBox.SelectionStart = saveSelectionStart;
                    templateRichTextBox.SelectionLength = saveSelectionLength;
                    ControlHelper.ResumeDrawing(templateRichTextBox);
						// Set in finally, so the flag matches what was painted even when an
						// exception leaves the try block.
						isLineHighlighted = !isRestore;
						inSelectionEventFlag = saveFlag;
					}
				}
			}

		/// <summary>
		/// With isRestore false, paints the line's CurrentItemProperty darker. With true, repaints
		/// the item stored at currentTemplateItemIndex in the line colour, so the line highlight
		/// stays under it. The item range starts at currentLineStartCharIndex plus the item's
		/// Position. Items with a negative PositionLength are not painted.
		/// </summary>
		private void HighlightItem(bool isRestore)
		{
			int saveSelectionStart = templateRichTextBox.SelectionStart;
			int saveSelectionLength = templateRichTextBox.SelectionLength;
			try
			{
				ControlHelper.SuspendDrawing(templateRichTextBox);
				TemplateItemProperty item = null;
				if (isRestore)
				{
					// The stored index is checked against both ends, since a negative index or a
					// line with fewer items is skipped.
					if ((currentTemplateItemIndex >= 0) &&
						(currentTemplateLineIndex < template.Lines.Count) &&
						(currentTemplateItemIndex < template.Lines[currentTemplateLineIndex].ItemsProperty.Count))
					{
						item = template.Lines[currentTemplateLineIndex].ItemsProperty[currentTemplateItemIndex];
					}
				}
				else if (currentTemplateLineIndex < template.Lines.Count)
				{
					item = template.Lines[currentTemplateLineIndex].CurrentItemProperty;
				}

				if ((item != null) && (item.PositionLength >= 0))
				{
					templateRichTextBox.SelectionStart = currentLineStartCharIndex + item.Position;
					templateRichTextBox.SelectionLength = item.PositionLength;
					templateRichTextBox.SelectionBackColor = isRestore ? highlighLineColor : highlighItemColor;
				}
			}
			finally
			{
				templateRichTextBox.SelectionStart = saveSelectionStart;
				templateRichTextBox.SelectionLength = saveSelectionLength;
				ControlHelper.ResumeDrawing(templateRichTextBox);
			}
		}

		private void ParseText(string text)
		{
			// Each parse creates a new Template, so line objects held elsewhere, such as copyLine
			// or the grid's selection, belong to the old model.
			template = new Template(text);
		}

        private void CreateTemplate()
        {
            // With no model, the current templateString is shown unchanged; otherwise it is first
            // regenerated from the model.
            if (template != null)
            {
                templateString = CreateTemplateHelper();
            }
			templateRichTextBox.Clear();
			templateRichTextBox.Text = templateString;
		}

		private string CreateTemplateHelper()
		{
			return template.GetTemplateText();
		}

		private void CreateText()
		{
			// The template writes into the box itself; the flag keeps SelectionChanged from
			// reacting to the selection moves this causes.
			inSelectionEventFlag = true;
			template.PrintText(templateRichTextBox);
			inSelectionEventFlag = false;
		}

		private void FillConditionsValueFromDocument(XmlNodeCM termNode)
		{
			// Each pair is a condition key and a settings path read under the terminal node; a
			// missing condition or node leaves that value as it was.
			Pair<string, string>[] nodesForConditions = new Pair<string, string>[]
			{
				new Pair<string, string>("11", TemplatePluginSettings.TerminalIDNodePath),
				new Pair<string, string>("25", TemplatePluginSettings.MerchantAddressNodePath),
				new Pair<string, string>("24", TemplatePluginSettings.MerchantNameNodePath),
				new Pair<string, string>("29", TemplatePluginSettings.CardTypeNodePath),
				new Pair<string, string>("13", TemplatePluginSettings.CurrencyNameNodePath),
			};
			foreach (Pair<string, string> item in nodesForConditions)
			{
				Condition condition = Condition.GetConditionFromConditions(item.First);
				XmlNodeCM node = XmlWithSchemaDocument.GetNode(termNode, item.Second);
				if ((condition != null) && (node != null))
				{
					condition.Value = node.InnerText;
				}
			}
			// Time and date conditions come from the local clock, formatted like "09:30" and as
			// day.month.two-digit-year.
			Condition conditionTime = Condition.GetConditionFromConditions("10");
			if (conditionTime != null)
			{
				conditionTime.Value = System.DateTime.Now.ToString("HH:mm");
			}
			Condition conditionDate = Condition.GetConditionFromConditions("23");
			if (conditionDate != null)
			{
				conditionDate.Value = System.DateTime.Now.ToString("dd.MM.yy");
			}
		}

        /// <summary>
        /// Builds one string from each line's printed text, putting a marker in front for each
        /// LineProperty flag. Each marker goes before the ones already added, so DoubleHeight plus
        /// InversedPrint gives "^NP^^DH^" then the text. An empty result returns null. Otherwise
        /// the text is rendered with fonts copied from resources to temp files; any failure falls
        /// back to PrnWrap.
        /// </summary>
        internal System.Drawing.Bitmap GetTemplateAsImage(List<TemplateLine> templateLines)
        {
            System.Drawing.Bitmap printBitmap = null;
            string templateText = "";
            foreach (TemplateLine templateLine in templateLines)
            {
                string lineText = templateLine.PrintText();
                if (templateLine.LineProperty.DoubleHeight)
                    lineText = "^DH^" + lineText;
                if (templateLine.LineProperty.DoubleWidth)
                    lineText = "^DW^" + lineText;
                if (templateLine.LineProperty.HalfDoubleHeight)
                    lineText = "^HH^" + lineText;
                if (templateLine.LineProperty.InversedPrint)
                    lineText = "^NP^" + lineText;
                if (templateLine.LineProperty.NormalHeight)
                    lineText = "^NH^" + lineText;
                templateText += lineText;
            }

            if (!string.IsNullOrEmpty(templateText))
            {
                // The unconverted text is kept for the fallback, since a converter below may
                // replace templateText.
                string preview = templateText;
                string customFontFile = null;
                string engFontFile = null;
                try
                {
                    System.Xml.Schema.XmlSchemaElement schemaElement = null;
                    string fontFileName = "";
                    string resourceName = "";
                    byte[] hexCharacters = null;

                    if (document != null)
                    {
                        schemaElement = document.GetSchemaElement(node);
                    }

                    if (schemaElement != null)
                    {
                        // With a converter named in the node's schema, the converted text is
                        // decoded from hex to the bytes to print, and the font name comes from the
                        // converter parameters; without one the text is encoded with code page
                        // 1251.
                        string converterName = XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:Converter", null);
                        if (converterName != null)
                        {
                            string converterParams = XmlWithSchemaDocument.GetSchemaAttribute(schemaElement, "Lanlara:ConverterParams", null);
                            CustomValueConverterFactory converterFactory = new CustomValueConverterFactory(converterName, converterParams, document, document.DBConnection);
                            CustomValueConverter converter = converterFactory.CreateConverter(node);
                            if (converter != null)
                            {
                                converterFactory.InitConverter(converter, node, schemaElement);
                                templateText = converter.ConvertValueToPublishing(templateText);
                            }
                            hexCharacters = HexCoder.FromHexToByte(templateText);
                            fontFileName = string.Format("{0}8x14.pft", converterParams);
                            resourceName = string.Format("Lanlara.ResourceLibrary.Icons.{0}", fontFileName);
                        }
                        else
                        {
                            hexCharacters = System.Text.Encoding.GetEncoding(1251).GetBytes(templateText);
                        }
                    }
                    if (hexCharacters != null)
                    {
                        bool isAssemblyLoaded;
                        System.Reflection.Assembly currentAssembly = XmlWithSchemaDocument.LoadAssembly("Lanlara.BRAVADOR.Common.dll", document.SchemaPath, out isAssemblyLoaded, document.DBConnection);
                        if (currentAssembly != null)
                        {
                            // The resource is copied to a temp file, replacing any file already
                            // there, because CreatePrintBitmap takes file paths.
                            Stream fontStream = Lanlara.ResourceLibrary.ResourceLibrary.GetResource(resourceName, currentAssembly);
                            customFontFile = Util.GetTempFolder(null, false) + fontFileName;
                            if (fontStream != null)
                            {
                                if (File.Exists(customFontFile))
                                {
                                    File.Delete(customFontFile);
                                }
                                using (BinaryWriter fontBinaryWriter = new BinaryWriter(new FileStream(customFontFile,
                                     FileMode.Create, FileAccess.ReadWrite, FileShare.None)))
                                {
                                    using (BinaryReader fontBinaryReader = new BinaryReader(fontStream))
                                    {
                                        fontBinaryWriter.Write(fontBinaryReader.ReadBytes((int)fontBinaryReader.BaseStream.Length));
                                    }
                                }
                            }
                            fontFileName = "eng8x14.pft";
                            resourceName = string.Format("Lanlara.ResourceLibrary.Icons.{0}", fontFileName);
                            fontStream = Lanlara.ResourceLibrary.ResourceLibrary.GetResource(resourceName, currentAssembly);
                            engFontFile = Util.GetTempFolder(null, false) + fontFileName;
                            if (fontStream != null)
                            {
                                if (File.Exists(engFontFile))
                                {
                                    File.Delete(engFontFile);
                                }
                                using (BinaryWriter fontBinaryWriter = new BinaryWriter(new FileStream(engFontFile,
                                     FileMode.Create, FileAccess.ReadWrite, FileShare.None)))
                                {
                                    using (BinaryReader fontBinaryReader = new BinaryReader(fontStream))
                                    {
                                        fontBinaryWriter.Write(fontBinaryReader.ReadBytes((int)fontBinaryReader.BaseStream.Length));
                                    }
                                }
                            }

                            // A bitmap is made only when both font files were written; otherwise
                            // printBitmap stays null.
                            if (File.Exists(customFontFile) && File.Exists(engFontFile))
                                printBitmap = PosVisualTools.Visualisation.CreatePrintBitmap(hexCharacters, customFontFile, engFontFile);
                        }
                    }

                    if (printBitmap == null)
                    {
                        // Sends a missing bitmap through the same fallback as any exception thrown
                        // above.
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    // The fallback prints the unconverted text, markers included, through PrnWrap
                    // and takes the bitmap it produces.
                    COM_POS.PrnWrap.Open("");
                    COM_POS.PrnWrap.Print(preview);
                    printBitmap = COM_POS.PrnWrap.Bitmap;
                }
                finally
                {
                    // The temp font files are deleted whether rendering worked or not.
                    if ((!string.IsNullOrEmpty(customFontFile)) && File.Exists(customFontFile))
                    {
                        File.Delete(customFontFile);
                    }
                    if ((!string.IsNullOrEmpty(engFontFile)) && (File.Exists(engFontFile)))
                    {
                        File.Delete(engFontFile);
                    }
                }
            }
            
            return printBitmap;
        }

        /// <summary>
        /// Reads the messages file from the database as UTF-8, drops a leading U+FEFF byte order
        /// mark and loads the messages. Exceptions are swallowed, so the dialog still opens when
        /// the file is missing or unreadable.
        /// </summary>
        private void LoadMessages()
        {
            try
            {
                byte[] messageFileContent = document.DBConnection.LoadFile(messagesFileName);
                if (messageFileContent != null)
                {
                    string messagesString = System.Text.Encoding.UTF8.GetString(messageFileContent);
                    if (!string.IsNullOrEmpty(messagesString))
                    {
                        if (messagesString[0] == '\uFEFF')
                        {
                            messagesString = messagesString.Substring(1);
                        }
                        using (TextReader messagesReader = new StringReader(messagesString))
                        {
                            Messages.Load(messagesReader, false);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

		/// <summary>
		/// Re-parses the raw box text in advanced mode, as the preview does, then draws the bitmap
		/// at the page origin on a single page.
		/// </summary>
		private void printDocument1_PrintPage(object sender, PrintPageEventArgs e)
		{
			if (advancedModeCheckBox.Checked)
			{
				templateString = "";
				foreach (string textLine in templateRichTextBox.Lines)
				{
					templateString += (textLine + "\r\n");
				}
				if (templateString.Length > 2)
				{
					templateString = templateString.Substring(0, templateString.Length - 2);
				}
				ParseText(templateString);
            }
            Bitmap printBitmap = GetTemplateAsImage(template.Lines);
			{
				Graphics graphics = e.Graphics;
				if (printBitmap != null)
				{
					graphics.DrawImage(printBitmap, 0, 0);
				}
				graphics.Dispose();
				e.HasMorePages = false;
			}
		}

		private void printDocument1_BeginPrint(object sender, PrintEventArgs e)
		{
		}
		#endregion

		#region CustomDialog Members

		/// <summary>
		/// Устанавливает состояние документа XmlWithSchemaDocument который связан с диалоговым окном.
		/// </summary>
		public XmlWithSchemaDocument Document
		{
			set
			{
				document = value;
			}
		}

		/// <summary>
		/// Устанавливает параметры настройки диалогового окна.
		/// </summary>
		public string Params
		{
			set
			{
				parameters = value;
			}
		}

		/// <summary>
		/// Возвращает или задает строковое значение выбора пользователя из диалогового окна.
		/// </summary>
		public string Value
		{
			// Read by the host after DoModal; while the form is open it holds whatever the last
			// join or regeneration wrote.
			get
			{
				return templateString;
			}
			set
			{
				templateString = value;
			}
		}

		/// <summary>
		/// Устанавливает выделенный в текущий момент элемент XML проводника.
		/// </summary>
		public XmlNodeCM Node { set { node = value; } }

		/// <summary>
		/// Вызывает модальное диалоговое окно.
		/// </summary>
		/// <returns>
		/// Значение, указывающее, было ли диалоговое окно закрыто кнопкой OK.
		/// </returns>
		public bool DoModal()
		{
			// Order matters: messages come first, and the settings load before the preset conditions
			// are filled into the loaded conditions and before LastEditMode is read.
			LoadMessages();

			TemplatePluginSettings.Load(Util.GetFolder(document.SchemaPath), document.DBConnection);
			// When the document has a preset dictionary with entries, its first entry supplies the
			// starting condition values.
			XmlNodeCM presetDictionary = XmlWithSchemaDocument.GetDictionary(document.Xml, TemplatePluginSettings.TerminalPresetNodePath);
			if ((presetDictionary != null) && presetDictionary.HasChildNodes)
			{
				FillConditionsValueFromDocument(presetDictionary.FirstChild);
			}

            string textBeforeOpening = templateString;
            if (TemplatePluginSettings.LastEditMode != 0)
			{
				Fill(templateString);
				// The mapping indexes Lines directly, so it runs only when the parsed template has
				// lines.
				if (template.Lines.Count > 0)
				{
					currentTemplateLineIndex = template.RichBoxTextLineIndexToTemplateLineIndex(currentRichBoxLineIndex);
					currentTemplateItemIndex = template.Lines[currentTemplateLineIndex].CurrentItemIndex;
					HighlightLine(false);
					HighlightItem(false);
				}
			}
			else
			{
				// In advanced mode the stored text goes into the box without being parsed.
				templateRichTextBox.Text = textBeforeOpening;
			}

			// CheckedChanged fires only on a change, and the box starts unchecked. So only
			// LastEditMode 0 runs the handler, which makes the box editable and turns off the
			// model tools.
			advancedModeCheckBox.Checked = TemplatePluginSettings.LastEditMode == 0;

			string[] groups = TemplatePluginSettings.GetConditionsGroups();
			int index = 0;
			// The stored current profile is found by name; if none matches, the first profile is
			// selected.
			for (int i = 0; i < groups.Length; ++i)
			{
				conditionsProfilesComboBox.Items.Add(groups[i]);
				if (groups[i] == TemplatePluginSettings.CurrentConditionsGroup)
				{
					index = i;
				}
			}
			// With no condition groups stored nothing is selected.
			conditionsProfilesComboBox.SelectedIndex = (groups.Length > 0) ? index : -1;

			// A null font, when no font is stored or it cannot be read, leaves the designer's font
			// in place.
			Font font = Settings.CreateFontFromString(Settings.FontString);
			if (font != null)
			{
				propertyGrid.Font = font;
			}
            font = Settings.CreateFontFromString(TemplatePluginSettings.UsedFontString);
            if (font != null)
            {
                templateRichTextBox.Font = font;
            }

			// Cleared after all the loading above, so the closing check sees only the user's own
			// edits.
			templateRichTextBox.Modified = false;
			// FormClosing can still turn a Cancel close into OK or keep the form open, so this is
			// the final result.
			bool save = (ShowDialog() == DialogResult.OK);
			if (save)
			{
				// The saved text comes from the raw box in advanced mode, its lines joined with
				// CRLF, and otherwise is generated from the model.
				templateString = advancedModeCheckBox.Checked ?
					string.Join("\r\n", templateRichTextBox.Lines) :
					CreateTemplateHelper();
				// Settings, including the profiles and the edit mode, are written only when the
				// edits are accepted.
				TemplatePluginSettings.Save(Util.GetFolder(document.SchemaPath), document.DBConnection);
			}
			else
			{
				// The stored settings and profiles are read back, so that unloading the plug-in
				// does not write the changes of an editor closed without OK.
				TemplatePluginSettings.Load(Util.GetFolder(document.SchemaPath), document.DBConnection);
			}
			return save;
		}

		#endregion

        #region Designer export
        private NButton okButton;
        private NButton cancelButton;
        private SplitContainer splitContainer1;
        private NRichTextBox templateRichTextBox;
        private PropertyGrid propertyGrid;
        private NCheckBox advancedModeCheckBox;
        private PrintDocument printDocument1;
        private PrintDialog printDialog1;
        private NButton printButton;
        private NButton addLineButton;
        private NButton addItemButton;
        private NButton removeLineButton;
        private NButton removeItemButton;
        private NButton loadConditionsFromDocumentButton;
        private NDecorator nDecorator1;
        private NButton viewTemplateButton;
        private NButton cutLineButton;
        private NButton copyLineButton;
        private NButton pasteLineButton;
        private NButton removeBlockButton;
        private NButton addBlockButton;
        private NExpander blockExpander;
        private NExpander itemExpander;
        private NExpander lineExpander;
        private NExpander miscExpander;
        private NExplorerBar nExplorerBar1;
        private NExpander conditionsProfilesExpander;
        private NComboBox conditionsProfilesComboBox;
        private NButton addGroupConditionButton;
        private NButton removeGroupConditionButton;
        private NButton fontButton;

        /// <summary>
        /// Builds the controls and wires their events. The text box starts read-only and
        /// pasteLineButton disabled, which matches the model mode the form starts in.
        /// </summary>
        private void InitializeComponent()
        {
            this.okButton = new Nevron.UI.WinForm.Controls.NButton();
            this.cancelButton = new Nevron.UI.WinForm.Controls.NButton();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.templateRichTextBox = new Nevron.UI.WinForm.Controls.NRichTextBox();
            this.propertyGrid = new System.Windows.Forms.PropertyGrid();
            this.advancedModeCheckBox = new Nevron.UI.WinForm.Controls.NCheckBox();
            this.printDocument1 = new System.Drawing.Printing.PrintDocument();
            this.printDialog1 = new System.Windows.Forms.PrintDialog();
            this.printButton = new Nevron.UI.WinForm.Controls.NButton();
            this.addLineButton = new Nevron.UI.WinForm.Controls.NButton();
            this.addItemButton = new Nevron.UI.WinForm.Controls.NButton();
            this.removeLineButton = new Nevron.UI.WinForm.Controls.NButton();
            this.removeItemButton = new Nevron.UI.WinForm.Controls.NButton();
            this.loadConditionsFromDocumentButton = new Nevron.UI.WinForm.Controls.NButton();
            this.nDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.nExplorerBar1 = new Nevron.UI.WinForm.Controls.NExplorerBar();
            this.conditionsProfilesExpander = new Nevron.UI.WinForm.Controls.NExpander();
            this.removeGroupConditionButton = new Nevron.UI.WinForm.Controls.NButton();
            this.addGroupConditionButton = new Nevron.UI.WinForm.Controls.NButton();
            this.conditionsProfilesComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
            this.blockExpander = new Nevron.UI.WinForm.Controls.NExpander();
            this.addBlockButton = new Nevron.UI.WinForm.Controls.NButton();
            this.removeBlockButton = new Nevron.UI.WinForm.Controls.NButton();
            this.lineExpander = new Nevron.UI.WinForm.Controls.NExpander();
            this.copyLineButton = new Nevron.UI.WinForm.Controls.NButton();
            this.pasteLineButton = new Nevron.UI.WinForm.Controls.NButton();
            this.cutLineButton = new Nevron.UI.WinForm.Controls.NButton();
            this.itemExpander = new Nevron.UI.WinForm.Controls.NExpander();
            this.miscExpander = new Nevron.UI.WinForm.Controls.NExpander();
            this.fontButton = new Nevron.UI.WinForm.Controls.NButton();
            this.viewTemplateButton = new Nevron.UI.WinForm.Controls.NButton();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).BeginInit();
            this.nDecorator1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nExplorerBar1)).BeginInit();
            this.nExplorerBar1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.conditionsProfilesExpander)).BeginInit();
            this.conditionsProfilesExpander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.blockExpander)).BeginInit();
            this.blockExpander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lineExpander)).BeginInit();
            this.lineExpander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.itemExpander)).BeginInit();
            this.itemExpander.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.miscExpander)).BeginInit();
            this.miscExpander.SuspendLayout();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(440, 627);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "%DialogOk%";
            this.okButton.UseVisualStyleBackColor = false;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(521, 627);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "%DialogCancel%";
            this.cancelButton.UseVisualStyleBackColor = false;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(4, 9);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.templateRichTextBox);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.propertyGrid);
            this.splitContainer1.Size = new System.Drawing.Size(592, 612);
            this.splitContainer1.SplitterDistance = 250;
            this.splitContainer1.TabIndex = 4;
            // 
            // templateRichTextBox
            // 
            this.templateRichTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.templateRichTextBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.templateRichTextBox.Location = new System.Drawing.Point(0, 0);
            this.templateRichTextBox.Name = "templateRichTextBox";
            this.templateRichTextBox.ReadOnly = true;
            this.templateRichTextBox.Size = new System.Drawing.Size(250, 612);
            this.templateRichTextBox.TabIndex = 0;
            this.templateRichTextBox.UseCustomScrollBars = false;
            this.templateRichTextBox.WordWrap = false;
            this.templateRichTextBox.SelectionChanged += new System.EventHandler(this.templateRichTextBox_SelectionChanged);
            // 
            // propertyGrid
            // 
            this.propertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGrid.HelpBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.propertyGrid.HelpForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.propertyGrid.LineColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.propertyGrid.Location = new System.Drawing.Point(0, 0);
            this.propertyGrid.Name = "propertyGrid";
            this.propertyGrid.PropertySort = System.Windows.Forms.PropertySort.Categorized;
            this.propertyGrid.Size = new System.Drawing.Size(338, 612);
            this.propertyGrid.TabIndex = 0;
            this.propertyGrid.ToolbarVisible = false;
            this.propertyGrid.ViewBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(245)))), ((int)(((byte)(245)))));
            this.propertyGrid.ViewForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.propertyGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.propertyGrid_PropertyValueChanged);
            // 
            // advancedModeCheckBox
            // 
            this.advancedModeCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.advancedModeCheckBox.AutoSize = true;
            this.advancedModeCheckBox.ButtonProperties.BorderOffset = 2;
            this.advancedModeCheckBox.Location = new System.Drawing.Point(4, 633);
            this.advancedModeCheckBox.Name = "advancedModeCheckBox";
            this.advancedModeCheckBox.Size = new System.Drawing.Size(195, 17);
            this.advancedModeCheckBox.TabIndex = 5;
            this.advancedModeCheckBox.Text = "%AdvancedModeTemplateUnipos%";
            this.advancedModeCheckBox.TransparentBackground = true;
            this.advancedModeCheckBox.UseVisualStyleBackColor = false;
            this.advancedModeCheckBox.CheckedChanged += new System.EventHandler(this.advancedModeCheckBox_CheckedChanged);
            // 
            // printDocument1
            // 
            this.printDocument1.BeginPrint += new System.Drawing.Printing.PrintEventHandler(this.printDocument1_BeginPrint);
            this.printDocument1.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.printDocument1_PrintPage);
            // 
            // printDialog1
            // 
            this.printDialog1.UseEXDialog = true;
            // 
            // printButton
            // 
            this.printButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.printButton.Location = new System.Drawing.Point(3, 56);
            this.printButton.Name = "printButton";
            this.printButton.Size = new System.Drawing.Size(132, 23);
            this.printButton.TabIndex = 6;
            this.printButton.Text = "%PrintTemplatePlugin%";
            this.printButton.UseVisualStyleBackColor = false;
            this.printButton.Click += new System.EventHandler(this.printButton_Click);
            // 
            // addLineButton
            // 
            this.addLineButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.addLineButton.Location = new System.Drawing.Point(3, 27);
            this.addLineButton.Name = "addLineButton";
            this.addLineButton.Size = new System.Drawing.Size(132, 23);
            this.addLineButton.TabIndex = 7;
            this.addLineButton.Text = "%AddLineTemplateUnipos%";
            this.addLineButton.UseVisualStyleBackColor = false;
            this.addLineButton.Click += new System.EventHandler(this.addLineButton_Click);
            // 
            // addItemButton
            // 
            this.addItemButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.addItemButton.Location = new System.Drawing.Point(3, 27);
            this.addItemButton.Name = "addItemButton";
            this.addItemButton.Size = new System.Drawing.Size(131, 23);
            this.addItemButton.TabIndex = 8;
            this.addItemButton.Text = "%AddItemTemplateUnipos%";
            this.addItemButton.UseVisualStyleBackColor = false;
            this.addItemButton.Click += new System.EventHandler(this.addItemButton_Click);
            // 
            // removeLineButton
            // 
            this.removeLineButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.removeLineButton.Location = new System.Drawing.Point(3, 56);
            this.removeLineButton.Name = "removeLineButton";
            this.removeLineButton.Size = new System.Drawing.Size(132, 23);
            this.removeLineButton.TabIndex = 9;
            this.removeLineButton.Text = "%RemoveLineTemplateUnipos%";
            this.removeLineButton.UseVisualStyleBackColor = false;
            this.removeLineButton.Click += new System.EventHandler(this.removeLineButton_Click);
            // 
            // removeItemButton
            // 
            this.removeItemButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.removeItemButton.Location = new System.Drawing.Point(3, 56);
            this.removeItemButton.Name = "removeItemButton";
            this.removeItemButton.Size = new System.Drawing.Size(132, 23);
            this.removeItemButton.TabIndex = 10;
            this.removeItemButton.Text = "%RemoveItemTemplateUnipos%";
            this.removeItemButton.UseVisualStyleBackColor = false;
            this.removeItemButton.Click += new System.EventHandler(this.removeItemButton_Click);
            // 
            // loadConditionsFromDocumentButton
            // 
            this.loadConditionsFromDocumentButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.loadConditionsFromDocumentButton.Location = new System.Drawing.Point(3, 27);
            this.loadConditionsFromDocumentButton.Name = "loadConditionsFromDocumentButton";
            this.loadConditionsFromDocumentButton.Size = new System.Drawing.Size(132, 23);
            this.loadConditionsFromDocumentButton.TabIndex = 11;
            this.loadConditionsFromDocumentButton.Text = "%LoadConditionsFromDocument%";
            this.loadConditionsFromDocumentButton.UseVisualStyleBackColor = false;
            this.loadConditionsFromDocumentButton.Click += new System.EventHandler(this.loadConditionsFromDocumentButton_Click);
            // 
            // nDecorator1
            // 
            this.nDecorator1.Controls.Add(this.nExplorerBar1);
            this.nDecorator1.Controls.Add(this.splitContainer1);
            this.nDecorator1.Controls.Add(this.advancedModeCheckBox);
            this.nDecorator1.Controls.Add(this.okButton);
            this.nDecorator1.Controls.Add(this.cancelButton);
            this.nDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nDecorator1.Location = new System.Drawing.Point(0, 0);
            this.nDecorator1.Name = "nDecorator1";
            this.nDecorator1.Size = new System.Drawing.Size(760, 659);
            this.nDecorator1.TabIndex = 12;
            this.nDecorator1.Text = "nDecorator1";
            // 
            // nExplorerBar1
            // 
            this.nExplorerBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.nExplorerBar1.BackColor = System.Drawing.Color.Transparent;
            this.nExplorerBar1.ClientPadding = new Nevron.UI.NPadding(8);
            this.nExplorerBar1.Controls.Add(this.conditionsProfilesExpander);
            this.nExplorerBar1.Controls.Add(this.blockExpander);
            this.nExplorerBar1.Controls.Add(this.lineExpander);
            this.nExplorerBar1.Controls.Add(this.itemExpander);
            this.nExplorerBar1.Controls.Add(this.miscExpander);
            this.nExplorerBar1.Location = new System.Drawing.Point(602, 4);
            this.nExplorerBar1.Name = "nExplorerBar1";
            this.nExplorerBar1.Size = new System.Drawing.Size(154, 651);
            this.nExplorerBar1.TabIndex = 22;
            this.nExplorerBar1.Text = "nExplorerBar1";
            // 
            // conditionsProfilesExpander
            // 
            this.conditionsProfilesExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.conditionsProfilesExpander.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.conditionsProfilesExpander.Controls.Add(this.removeGroupConditionButton);
            this.conditionsProfilesExpander.Controls.Add(this.addGroupConditionButton);
            this.conditionsProfilesExpander.Controls.Add(this.conditionsProfilesComboBox);
            this.conditionsProfilesExpander.Location = new System.Drawing.Point(8, 8);
            this.conditionsProfilesExpander.Name = "conditionsProfilesExpander";
            this.conditionsProfilesExpander.Size = new System.Drawing.Size(138, 114);
            this.conditionsProfilesExpander.TabIndex = 22;
            this.conditionsProfilesExpander.Text = "%ConditionsProfiles%";
            // 
            // removeGroupConditionButton
            // 
            this.removeGroupConditionButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.removeGroupConditionButton.Location = new System.Drawing.Point(3, 87);
            this.removeGroupConditionButton.Name = "removeGroupConditionButton";
            this.removeGroupConditionButton.Size = new System.Drawing.Size(131, 23);
            this.removeGroupConditionButton.TabIndex = 2;
            this.removeGroupConditionButton.Text = "%RemoveProfileTemplateUnipos%";
            this.removeGroupConditionButton.UseVisualStyleBackColor = false;
            this.removeGroupConditionButton.Click += new System.EventHandler(this.removeGroupConditionButton_Click);
            // 
            // addGroupConditionButton
            // 
            this.addGroupConditionButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.addGroupConditionButton.Location = new System.Drawing.Point(4, 57);
            this.addGroupConditionButton.Name = "addGroupConditionButton";
            this.addGroupConditionButton.Size = new System.Drawing.Size(130, 23);
            this.addGroupConditionButton.TabIndex = 1;
            this.addGroupConditionButton.Text = "%AddProfileTemplateUnipos%";
            this.addGroupConditionButton.UseVisualStyleBackColor = false;
            this.addGroupConditionButton.Click += new System.EventHandler(this.addGroupConditionButton_Click);
            // 
            // conditionsProfilesComboBox
            // 
            this.conditionsProfilesComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.conditionsProfilesComboBox.Location = new System.Drawing.Point(3, 28);
            this.conditionsProfilesComboBox.Name = "conditionsProfilesComboBox";
            this.conditionsProfilesComboBox.Size = new System.Drawing.Size(131, 22);
            this.conditionsProfilesComboBox.TabIndex = 0;
            this.conditionsProfilesComboBox.SelectedIndexChanged += new System.EventHandler(this.conditionsProfilesComboBox_SelectedIndexChanged);
            // 
            // blockExpander
            // 
            this.blockExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.blockExpander.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.blockExpander.Controls.Add(this.addBlockButton);
            this.blockExpander.Controls.Add(this.removeBlockButton);
            this.blockExpander.Location = new System.Drawing.Point(8, 130);
            this.blockExpander.Name = "blockExpander";
            this.blockExpander.Size = new System.Drawing.Size(138, 85);
            this.blockExpander.TabIndex = 18;
            this.blockExpander.Text = "%BlocksTemplateUnipos%";
            // 
            // addBlockButton
            // 
            this.addBlockButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.addBlockButton.Location = new System.Drawing.Point(3, 27);
            this.addBlockButton.Name = "addBlockButton";
            this.addBlockButton.Size = new System.Drawing.Size(132, 23);
            this.addBlockButton.TabIndex = 16;
            this.addBlockButton.Text = "%AddBlockTemplateUnipos%";
            this.addBlockButton.UseVisualStyleBackColor = false;
            this.addBlockButton.Click += new System.EventHandler(this.addBlockButton_Click);
            // 
            // removeBlockButton
            // 
            this.removeBlockButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.removeBlockButton.Location = new System.Drawing.Point(3, 56);
            this.removeBlockButton.Name = "removeBlockButton";
            this.removeBlockButton.Size = new System.Drawing.Size(131, 23);
            this.removeBlockButton.TabIndex = 17;
            this.removeBlockButton.Text = "%RemoveBlockTemplateUnipos%";
            this.removeBlockButton.UseVisualStyleBackColor = false;
            this.removeBlockButton.Click += new System.EventHandler(this.removeBlockButton_Click);
            // 
            // lineExpander
            // 
            this.lineExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lineExpander.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.lineExpander.Controls.Add(this.addLineButton);
            this.lineExpander.Controls.Add(this.removeLineButton);
            this.lineExpander.Controls.Add(this.copyLineButton);
            this.lineExpander.Controls.Add(this.pasteLineButton);
            this.lineExpander.Controls.Add(this.cutLineButton);
            this.lineExpander.Location = new System.Drawing.Point(8, 223);
            this.lineExpander.Name = "lineExpander";
            this.lineExpander.Size = new System.Drawing.Size(138, 169);
            this.lineExpander.TabIndex = 20;
            this.lineExpander.Text = "%LinesTemplateUnipos%";
            // 
            // copyLineButton
            // 
            this.copyLineButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.copyLineButton.Location = new System.Drawing.Point(0, 85);
            this.copyLineButton.Name = "copyLineButton";
            this.copyLineButton.Size = new System.Drawing.Size(132, 23);
            this.copyLineButton.TabIndex = 13;
            this.copyLineButton.Text = "%CopyLineTemplateUnipos%";
            this.copyLineButton.UseVisualStyleBackColor = false;
            this.copyLineButton.Click += new System.EventHandler(this.copyLineButton_Click);
            // 
            // pasteLineButton
            // 
            this.pasteLineButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pasteLineButton.Enabled = false;
            this.pasteLineButton.Location = new System.Drawing.Point(3, 143);
            this.pasteLineButton.Name = "pasteLineButton";
            this.pasteLineButton.Size = new System.Drawing.Size(132, 23);
            this.pasteLineButton.TabIndex = 15;
            this.pasteLineButton.Text = "%PasteLineTemplateUnipos%";
            this.pasteLineButton.UseVisualStyleBackColor = false;
            this.pasteLineButton.Click += new System.EventHandler(this.pasteLineButton_Click);
            // 
            // cutLineButton
            // 
            this.cutLineButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cutLineButton.Location = new System.Drawing.Point(3, 114);
            this.cutLineButton.Name = "cutLineButton";
            this.cutLineButton.Size = new System.Drawing.Size(132, 23);
            this.cutLineButton.TabIndex = 14;
            this.cutLineButton.Text = "%CutLineTemplateUnipos%";
            this.cutLineButton.UseVisualStyleBackColor = false;
            this.cutLineButton.Click += new System.EventHandler(this.cutLineButton_Click);
            // 
            // itemExpander
            // 
            this.itemExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.itemExpander.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.itemExpander.Controls.Add(this.addItemButton);
            this.itemExpander.Controls.Add(this.removeItemButton);
            this.itemExpander.Location = new System.Drawing.Point(8, 400);
            this.itemExpander.Name = "itemExpander";
            this.itemExpander.Size = new System.Drawing.Size(138, 84);
            this.itemExpander.TabIndex = 19;
            this.itemExpander.Text = "%ItemsTemplateUnipos%";
            // 
            // miscExpander
            // 
            this.miscExpander.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.miscExpander.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.miscExpander.Controls.Add(this.fontButton);
            this.miscExpander.Controls.Add(this.loadConditionsFromDocumentButton);
            this.miscExpander.Controls.Add(this.printButton);
            this.miscExpander.Controls.Add(this.viewTemplateButton);
            this.miscExpander.Location = new System.Drawing.Point(8, 492);
            this.miscExpander.Name = "miscExpander";
            this.miscExpander.Size = new System.Drawing.Size(138, 147);
            this.miscExpander.TabIndex = 21;
            this.miscExpander.Text = "%MiscTemplateUnipos%";
            // 
            // fontButton
            // 
            this.fontButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.fontButton.Location = new System.Drawing.Point(3, 115);
            this.fontButton.Name = "fontButton";
            this.fontButton.Size = new System.Drawing.Size(133, 23);
            this.fontButton.TabIndex = 13;
            this.fontButton.Text = "%Font%";
            this.fontButton.UseVisualStyleBackColor = false;
            this.fontButton.Click += new System.EventHandler(this.fontButton_Click);
            // 
            // viewTemplateButton
            // 
            this.viewTemplateButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.viewTemplateButton.Location = new System.Drawing.Point(3, 85);
            this.viewTemplateButton.Name = "viewTemplateButton";
            this.viewTemplateButton.Size = new System.Drawing.Size(133, 23);
            this.viewTemplateButton.TabIndex = 12;
            this.viewTemplateButton.Text = "%ViewTemplate%";
            this.viewTemplateButton.UseVisualStyleBackColor = false;
            this.viewTemplateButton.Click += new System.EventHandler(this.viewTemplateButton_Click);
            // 
            // FormTemplateCheck
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(760, 659);
            this.Controls.Add(this.nDecorator1);
            this.Name = "FormTemplateCheck";
            this.ShowCaptionImage = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%ToolbarTipEditTemplatePlugin%";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormTemplateCheck_FormClosing);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nDecorator1)).EndInit();
            this.nDecorator1.ResumeLayout(false);
            this.nDecorator1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nExplorerBar1)).EndInit();
            this.nExplorerBar1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.conditionsProfilesExpander)).EndInit();
            this.conditionsProfilesExpander.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.blockExpander)).EndInit();
            this.blockExpander.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lineExpander)).EndInit();
            this.lineExpander.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.itemExpander)).EndInit();
            this.itemExpander.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.miscExpander)).EndInit();
            this.miscExpander.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
