/*
 * A modal dialog that lets the user pick one dictionary entry for an XML reference node, then
 * writes that choice back into the document. The constructor finds the dictionary through the
 * anchor path. When the reference schema has no Lanlara:AnchorFilter or Lanlara:AnchorXPath, it
 * lists every sibling entry at once. Otherwise the Load handler fills the list, using a filter
 * field, a combo box or text box, or an XPath expression. The listBox and dictionaryNodes lists
 * must stay index-aligned, because the OK handler maps the selected row back to a node by
 * position.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Xml.XPath;
using Lanlara.ConfigMaster.Attributes;
using CodePlex.XPathParser;
using Lanlara.ConfigMaster.Automation;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.WizardPlugin
{
	/// <summary>
	/// Anchor-based dictionary picker for a single reference. The caller reads
	/// SelectedDictionaryNode after the dialog closes.
	/// </summary>
	public class DictionaryRefSingle : LocalizableDialog
    {
		private NButton buttonOK;
		private NButton buttonCancel;
		private NListBox listBox;
		private NComboBox filterComboBox;
		private NTextBox filterTextBox;
		private NButton applyButton;

		private readonly Document document;
		private XmlNodeCM selectedDictionaryNode = null;
		/// <summary>
		/// Nodes in the same order as their rows in listBox. When the reference is optional,
		/// listBox holds an extra "empty" row at index 0 that has no entry here.
		/// </summary>
		private readonly ArrayList dictionaryNodes = new ArrayList();
		private readonly XmlNodeCM reference;
		private readonly XmlSchemaElement referenceSchema;
		private readonly string anchorRef;
		/// <summary>
		/// Set only by the Load handler when the anchor filter is a braced field path.
		/// filterFieldNodeSchema must be set before filterComboBox_SelectedIndexChanged runs, since
		/// that handler reads it without a check.
		/// </summary>
		private XmlNodeCM filterFieldNode;
		private XmlSchemaElement filterFieldNodeSchema;
		private NGroupBox filterGroupBox;
		private NDecorator NDecorator1;


        /// <summary>
        /// Localize runs right after InitializeComponent, so the %...% placeholder texts set by the
        /// designer are already in place to be replaced.
        /// </summary>
        public DictionaryRefSingle(Document doc, string anchorRef, XmlNodeCM currentRef, XmlSchemaElement currentRefsSchema)
		{
            InitializeComponent();
            Localize();

			document = doc;
			reference = currentRef;
			this.anchorRef = anchorRef;

			// currentRecord stays empty unless the reference already points at a record, so a new
			// reference starts with no preselected row.
			CAnchor currentRecord = CAnchor.Empty();
			int currentIndex = -1;

			CAnchor refAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(currentRef, true);
			if (!refAnchor.IsEmpty())
			{
				currentRecord = refAnchor;
			}

			XmlNodeCM dictionary = null;
			// A path containing ".." is resolved relative to the reference node; any other path is
			// resolved from the document.
			if (anchorRef.Contains(".."))
			{
				dictionary = XmlWithSchemaDocument.GetNode(currentRef, anchorRef);
			}
			else
			{
				dictionary = doc.GetNode(anchorRef);
			}

			if (dictionary == null)
			{
				MessagesGUI.ThrowMessage("CannotSelectFromEmptyDict");
			}

			referenceSchema = document.GetSchemaElement(reference);
			// minOccurs 0 with maxOccurs 1 marks the reference as optional. The extra "empty" row
			// at index 0 is what lets the user clear it.
			if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1)
			{
				listBox.Items.Add(Messages.Get("EmptyNode"));
			}

			string anchorFilter = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null);
			string anchorXPath = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorXPath", null);

			// Only the unfiltered case fills the list here; the filtered and XPath cases are
			// handled in DictionaryRefSingle_Load.
			if (String.IsNullOrEmpty(anchorFilter) && String.IsNullOrEmpty(anchorXPath))
			{
				// Walks the dictionary node and all of its following siblings, skipping entries
				// flagged Lanlara:Omit.
				while (dictionary != null)
				{
					bool omit = XmlWithSchemaDocument.GetXmlAttribute(dictionary, "Lanlara:Omit", false);
					if (!omit)
						dictionaryNodes.Add(dictionary);
					CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(dictionary, true);
					if (!omit && anchor == currentRecord)
					{
						// Items.Count is read before the matching row is added, so it equals that
						// row's future index, including the offset from the empty row.
						currentIndex = listBox.Items.Count;
					}

					if (!omit)
						listBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(dictionary,
							document.GetSchemaElement(dictionary), false, null));
					dictionary = dictionary.NextSibling;
				}
				// If no entry matched the current record, currentIndex is still -1 and no row is
				// selected.
				listBox.SelectedIndex = currentIndex;
			}
            
			listBox.Select();
		}

		public XmlNodeCM SelectedDictionaryNode
		{
			get { return selectedDictionaryNode; }
		}

		#region Windows.Forms stuff
		private void InitializeComponent()
		{
            this.buttonOK = new Nevron.UI.WinForm.Controls.NButton();
            this.buttonCancel = new Nevron.UI.WinForm.Controls.NButton();
            this.listBox = new Nevron.UI.WinForm.Controls.NListBox();
            this.filterComboBox = new Nevron.UI.WinForm.Controls.NComboBox();
            this.filterTextBox = new Nevron.UI.WinForm.Controls.NTextBox();
            this.applyButton = new Nevron.UI.WinForm.Controls.NButton();
            this.filterGroupBox = new Nevron.UI.WinForm.Controls.NGroupBox();
            this.NDecorator1 = new Nevron.UI.WinForm.Controls.NDecorator();
            this.filterGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).BeginInit();
            this.NDecorator1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(312, 324);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(72, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "%DialogOk%";
            this.buttonOK.UseVisualStyleBackColor = false;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(390, 324);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(72, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "%DialogCancel%";
            this.buttonCancel.UseVisualStyleBackColor = false;
            // 
            // listBox
            // 
            this.listBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.listBox.Location = new System.Drawing.Point(12, 3);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(443, 284);
            this.listBox.TabIndex = 0;
            this.listBox.DoubleClick += new System.EventHandler(this.buttonOK_Click);
            // 
            // filterComboBox
            // 
            this.filterComboBox.Location = new System.Drawing.Point(4, 14);
            this.filterComboBox.Name = "filterComboBox";
            this.filterComboBox.Size = new System.Drawing.Size(187, 21);
            this.filterComboBox.TabIndex = 3;
            this.filterComboBox.Visible = false;
            this.filterComboBox.SelectedIndexChanged += new System.EventHandler(this.filterComboBox_SelectedIndexChanged);
            // 
            // filterTextBox
            // 
            this.filterTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.filterTextBox.Location = new System.Drawing.Point(4, 16);
            this.filterTextBox.Name = "filterTextBox";
            this.filterTextBox.Size = new System.Drawing.Size(187, 18);
            this.filterTextBox.TabIndex = 0;
            this.filterTextBox.Visible = false;
            // 
            // applyButton
            // 
            this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.applyButton.Location = new System.Drawing.Point(197, 14);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(57, 23);
            this.applyButton.TabIndex = 1;
            this.applyButton.Text = "%DialogOk%";
            this.applyButton.UseVisualStyleBackColor = false;
            this.applyButton.Visible = false;
            this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
            // 
            // filterGroupBox
            // 
            this.filterGroupBox.BackColor = System.Drawing.Color.Transparent;
            this.filterGroupBox.Controls.Add(this.filterTextBox);
            this.filterGroupBox.Controls.Add(this.applyButton);
            this.filterGroupBox.Controls.Add(this.filterComboBox);
            this.filterGroupBox.Location = new System.Drawing.Point(13, 300);
            this.filterGroupBox.Name = "filterGroupBox";
            this.filterGroupBox.Size = new System.Drawing.Size(260, 47);
            this.filterGroupBox.Style = Nevron.UI.WinForm.Controls.GroupBoxStyle.OfficeStyle;
            this.filterGroupBox.TabIndex = 1;
            this.filterGroupBox.TabStop = false;
            this.filterGroupBox.Visible = false;
            // 
            // NDecorator1
            // 
            this.NDecorator1.Controls.Add(this.buttonOK);
            this.NDecorator1.Controls.Add(this.buttonCancel);
            this.NDecorator1.Controls.Add(this.filterGroupBox);
            this.NDecorator1.Controls.Add(this.listBox);
            this.NDecorator1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NDecorator1.Location = new System.Drawing.Point(0, 0);
            this.NDecorator1.Name = "NDecorator1";
            this.NDecorator1.Size = new System.Drawing.Size(465, 354);
            this.NDecorator1.TabIndex = 0;
            // 
            // DictionaryRefSingle
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(465, 354);
            this.Controls.Add(this.NDecorator1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DictionaryRefSingle";
            this.ShowCaptionImage = false;
            this.ShowInTaskbar = false;
            this.Sizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "%DialogDictionaryRefsCaption%";
            this.Load += new System.EventHandler(this.DictionaryRefSingle_Load);
            this.filterGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.NDecorator1)).EndInit();
            this.NDecorator1.ResumeLayout(false);
            this.ResumeLayout(false);

		}

		/// <summary>
		/// With the optional empty row present, row indices are shifted by one. Example: rows
		/// [Empty, A, B] and dictionaryNodes [A, B]; picking row 2 gives dictionaryNodes[2 - 1] =
		/// B. Picking row 0, or nothing at all, leaves selectedDictionaryNode null.
		/// </summary>
		private void buttonOK_Click(object sender, EventArgs e)
		{
			int schemaEmptyNode = (referenceSchema.MinOccurs == 0) && (referenceSchema.MaxOccurs == 1) ? 1 : 0;
			
			if (((schemaEmptyNode == 1) && (listBox.SelectedIndex > 0)) || ((schemaEmptyNode == 0) && (listBox.SelectedIndex >= 0)))
			{
				selectedDictionaryNode = (XmlNodeCM)dictionaryNodes[listBox.SelectedIndex - schemaEmptyNode];
			}
			Close();
			DialogResult = DialogResult.OK;
			// A partial node is loaded in full, along with the nodes it references, before it is
			// linked. The loaded instance replaces the selected one, so the reference points at
			// the loaded node.
			if (selectedDictionaryNode != null)
			{
				if (XmlWithSchemaDocument.IsPartialNode(selectedDictionaryNode))
				{
					XmlNodeCM dictionaryParentNode = (XmlNodeCM) selectedDictionaryNode.ParentNode;
					XmlNodeCM loadedNode = selectedDictionaryNode;
					document.LoadNodeAndReferenced(dictionaryParentNode, ref loadedNode);
					selectedDictionaryNode = loadedNode;
				}
				
				document.ChangeReference(reference, selectedDictionaryNode);
			}
			else
			{
				// No selection, or the empty row, clears the reference.
				document.ChangeReference(reference, null);
			}
		}
		#endregion

		#region filter stuff
        /// <summary>
        /// Combo box item. ToString supplies the displayed text. Node stays null for enumeration
        /// values and holds the entry node for dictionary values.
        /// </summary>
        private class DictionaryItem
        {
            public XmlNodeCM Node { get; set; }
            public String AsString { get; set; }

            public override string ToString()
            {
                return AsString;
            }
        }

		/// <summary>
		/// Runs on form load and fills the list for the filtered modes; the constructor has already
		/// left the list empty for them. Any failure, including a bad XPath expression, is caught
		/// here and shown as an error instead of escaping the dialog.
		/// </summary>
		private void DictionaryRefSingle_Load(object sender, EventArgs e)
		{
			try
			{
				string anchorFilter = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null);
				string anchorXPath = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorXPath", null);

				if (!String.IsNullOrEmpty(anchorFilter))
				{
					int currentIndex = -1;
					CAnchor currentRecord = XmlWithSchemaDocument.GetRecordAnchorRef(reference, true);

					// A braced filter such as "{Field}" names a field that the user filters by in
					// the dialog. An unbraced filter is a predicate applied to the dictionary
					// entries right away.
					if (anchorFilter.Contains("{") && anchorFilter.Contains("}"))
					{
						anchorFilter = anchorFilter.Trim('{', '}');

						filterFieldNode = null;
						XmlNodeCM parentNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(reference, anchorRef) : document.GetNode(anchorRef);

						// get filter node
						XPathNavigator navigator = parentNode.CreateNavigator();
						// The trimmed field path is evaluated from the dictionary node, and the
						// first match that is an XmlNodeCM becomes the filter field.
						string xpathExpression = anchorFilter;

						if (navigator != null)
						{
							XPathExpression expression = navigator.Compile(xpathExpression);
							XPathNodeIterator nodeIterator = (XPathNodeIterator) navigator.Evaluate(expression);
							while (nodeIterator.MoveNext())
							{
								XmlNodeCM xpathNode = nodeIterator.Current.UnderlyingObject as XmlNodeCM;
								if (xpathNode != null)
								{
									filterFieldNode = xpathNode;
									break;
								}
							}
						}

						if (filterFieldNode != null)
						{
							filterFieldNodeSchema = document.GetSchemaElement(filterFieldNode);
							if (filterFieldNodeSchema != null)
							{
								// load as combo box of possible enums or dictionary entries
								string dictionaryRef = XmlWithSchemaDocument.GetSchemaAttribute(filterFieldNodeSchema, "Lanlara:AnchorRef", null);
								filterGroupBox.Visible = true;

								// The combo box appears when the field is an enumeration or refers
								// to another dictionary through Lanlara:AnchorRef. Otherwise a
								// free-text box with an apply button appears instead.
								filterComboBox.Visible = XmlWithSchemaDocument.IsEnum(filterFieldNodeSchema) || !String.IsNullOrEmpty(dictionaryRef);
								filterTextBox.Visible = !filterComboBox.Visible;
								filterGroupBox.Text = String.Format("{0} '{1}'", Messages.Get("FilterBy"),
								                                    XmlWithSchemaDocument.GetNodeUIName(filterFieldNode, filterFieldNodeSchema,
								                                                                        false, null));
								applyButton.Visible = filterTextBox.Visible;

								if (filterComboBox.Visible)
								{
									// complexType/simpleContent/restriction
									XmlSchemaSimpleType simpleType = XmlWithSchemaDocument.CheckSchemaSimpleType(filterFieldNodeSchema);
									// Each enumeration facet becomes one combo item with no Node;
									// any facet of another kind is skipped.
									if (simpleType != null)
									{
										// simple type, restriction, enum facets
										XmlSchemaSimpleTypeRestriction restriction = simpleType.Content as XmlSchemaSimpleTypeRestriction;
										if (restriction != null)
										{
											foreach (XmlSchemaObject member in restriction.Facets)
											{
												XmlSchemaFacet facet = (XmlSchemaFacet) member;
												XmlSchemaEnumerationFacet enumerationFacet = facet as XmlSchemaEnumerationFacet;
												if (enumerationFacet != null)
												{
                                                    DictionaryItem item = new DictionaryItem
                                                    {
                                                        AsString = XmlWithSchemaDocument.GetEnumerationValue(enumerationFacet)
                                                    };
                                                    filterComboBox.Items.Add(item);
												}
											}
										}
									}
									else if (!String.IsNullOrEmpty(dictionaryRef))
									{
										// load all not empty values from referenced dictionary
										parentNode = document.GetNode(dictionaryRef);
										while (parentNode != null)
										{
											bool omit = XmlWithSchemaDocument.GetXmlAttribute(parentNode, "Lanlara:Omit", false);
											if (!omit)
											{
                                                DictionaryItem item = new DictionaryItem
                                                {
                                                    Node = parentNode,
                                                    AsString = XmlWithSchemaDocument.GetNodeUIName(parentNode,
                                                        document.GetSchemaElement(parentNode), false, null)
                                                };
                                                filterComboBox.Items.Add(item);
											}
											parentNode = parentNode.NextSibling;
										}
									}
									// Selecting index 0 raises SelectedIndexChanged, and that
									// handler fills listBox for the first value.
									if (filterComboBox.Items.Count > 0)
									{
										filterComboBox.SelectedIndex = 0;
									}

								}
								else
								{
									// load all not empty values from dictionary
									parentNode = document.GetNode(anchorRef);
									while (parentNode != null)
									{
										bool omit = XmlWithSchemaDocument.GetXmlAttribute(parentNode, "Lanlara:Omit", false);
										if (!omit)
										{
											// Only entries whose whole inner text equals the text
											// box content are listed.
											if (parentNode.InnerText == filterTextBox.Text)
											{
												CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(parentNode, true);
												if (recordAnchor == currentRecord)
												{
													currentIndex = listBox.Items.Count;
												}

												listBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(parentNode,
												                                 document.GetSchemaElement(parentNode), false, null));
												dictionaryNodes.Add(parentNode);
											}
										}
										parentNode = parentNode.NextSibling;
									}
								}
							}
						}

					}
					else
					{
						// get filter node
						XmlNodeCM dictionary = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(reference, anchorRef) : document.GetNode(anchorRef);
						XPathNavigator navigator = dictionary.CreateNavigator();
						// The filter is first rewritten through ModifyFilterExpression, so it runs
						// as a predicate on the entry's siblings from the dictionary node.
						string xpathExpression = ModifyFilterExpression(anchorFilter, dictionary, document);
						if (navigator != null)
						{
							XPathExpression expression = navigator.Compile(xpathExpression);
							XPathNodeIterator nodeIterator = (XPathNodeIterator)navigator.Select(expression);
							while (nodeIterator.MoveNext())
							{
								XmlNodeCM xpathNode = nodeIterator.Current.UnderlyingObject as XmlNodeCM;
								if (xpathNode != null)
								{
									bool omit = XmlWithSchemaDocument.GetXmlAttribute(xpathNode, "Lanlara:Omit", false);
									if (!omit)
									{
										CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(xpathNode, true);
										if (recordAnchor == currentRecord)
										{
											currentIndex = listBox.Items.Count;
										}

										listBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(xpathNode,
														document.GetSchemaElement(xpathNode), false, null));
										dictionaryNodes.Add(xpathNode);
									}
								}
							}
						}
					}


					// The selection is set only on a match, so an earlier selection is not cleared
					// to -1.
					if (currentIndex != -1)
						listBox.SelectedIndex = currentIndex;

				}
				else if (!String.IsNullOrEmpty(anchorXPath))
				{
					int currentIndex = -1;
					CAnchor currentRecord = XmlWithSchemaDocument.GetRecordAnchorRef(reference, true);

					// get filter node
					int startIndex = anchorXPath.IndexOf('{');
					int endIndex = anchorXPath.IndexOf('}');
					// evaluate xpath expression with value
					if (startIndex != -1 && endIndex != -1)
					{
						string xpath = anchorXPath.Substring(startIndex + 1, endIndex - startIndex - 1);
						XmlNodeCM xpathNode;
						if (xpath.Contains(".."))
						{
							xpathNode = XmlWithSchemaDocument.GetNode(reference, xpath);
						}
						else
						{
							xpathNode = document.GetNode(xpath);
						}
						if (xpathNode != null)
						{
							anchorXPath = anchorXPath.Replace("{" + xpath + "}", xpathNode.InnerText);
						}
					}

					// evaluate main xpath expression
					XPathNavigator navigator = reference.CreateNavigator();
					if (navigator != null)
					{
						XPathExpression expression = navigator.Compile(anchorXPath);
						XPathNodeIterator nodeIterator = (XPathNodeIterator)navigator.Select(expression);
						while (nodeIterator.MoveNext())
						{
							XmlNodeCM xpathNode = nodeIterator.Current.UnderlyingObject as XmlNodeCM;
							if (xpathNode != null)
							{
								bool omit = XmlWithSchemaDocument.GetXmlAttribute(xpathNode, "Lanlara:Omit", false);
								if (!omit)
								{
									CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(xpathNode, true);
									if (recordAnchor == currentRecord)
									{
										currentIndex = listBox.Items.Count;
									}

									// Rows show the node name with its parents, joined by " :: ",
									// because XPath results may come from different branches.
									listBox.Items.Add(document.GetNodeUINameWithParents(xpathNode,
									                                                    " :: "));
									dictionaryNodes.Add(xpathNode);
								}
							}
						}
					}

					if (currentIndex != -1)
						listBox.SelectedIndex = currentIndex;
				}
			}
			catch (Exception ex)
			{
				MessagesGUI.DisplayError(ex);
			}
		}

		/// <summary>
		/// Wraps a filter predicate as "../Name[filter]" for the dictionary entry's element name,
		/// so it selects among the entry's siblings, and passes it through XPathParser with an
		/// XPathStringBuilder bound to the entry and its schema. Example: entry "Item" and filter
		/// "Code='A'" start as "../Item[Code='A']".
		/// </summary>
		public static String ModifyFilterExpression(string filterField, XmlNodeCM dictionaryEntry, Document doc)
		{
			XPathParser<string> parser = new XPathParser<string>();
			string newFilterExpression = String.Format("../{0}[{1}]", dictionaryEntry.Name, filterField);
			newFilterExpression = parser.Parse(newFilterExpression, new XPathStringBuilder(dictionaryEntry, doc.GetSchemaElement(dictionaryEntry)));
			// remove first level filter (required only for top level filter field, not for all)
			int filterStartIndex = newFilterExpression.IndexOf('[');
			int filterEndIndex = newFilterExpression.LastIndexOf(']');

			// The text between the first '[' and the last ']' of the parser output is re-wrapped
			// in a fresh "../Name[...]" step. If the output has no brackets, it is returned as the
			// parser produced it.
			if (filterStartIndex >= 0 && filterEndIndex >= 0 && filterStartIndex <= filterEndIndex)
			{
				newFilterExpression = newFilterExpression.Substring(filterStartIndex + 1, filterEndIndex - filterStartIndex - 1);
				newFilterExpression = String.Format("../{0}[{1}]", dictionaryEntry.Name, newFilterExpression);
			}

			return newFilterExpression;
		}

		private void filterComboBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Both lists are cleared and refilled together so the indices used by buttonOK_Click
			// stay aligned. The empty entry is re-added first when the reference is optional.
			dictionaryNodes.Clear();
			listBox.Items.Clear();
			if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1)
				listBox.Items.Add(Messages.Get("EmptyNode"));
			int currentIndex = -1;
			CAnchor currentRecord = XmlWithSchemaDocument.GetRecordAnchorRef(reference, true);

			// The same braced field path found during Load, with its braces removed.
			string anchorFilter = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null).Trim('{', '}');
			XmlNodeCM filterParentNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(reference, anchorRef) : document.GetNode(anchorRef);
			XPathNavigator navigator = filterParentNode.CreateNavigator();
			string xpathExpression;

			// Enumeration field: lists sibling entries whose field equals the selected value.
			// Example: parent "Country", field "Region" and value EU give "../Country[Region="
			// followed by the quoted EU and "]".
			if (XmlWithSchemaDocument.IsEnum(filterFieldNodeSchema))
			{
				// load all not empty entries from dictionary with filterField = current selected item
				xpathExpression = String.Format("../{0}[{1}={2}]", filterParentNode.Name, anchorFilter,
												XPathStringBuilder.QuoteXPathAttributeString(filterComboBox.Items[filterComboBox.SelectedIndex].ToString()));

				XPathExpression expression = navigator.Compile(xpathExpression);
				XPathNodeIterator nodeIterator = (XPathNodeIterator)navigator.Select(expression);
				while (nodeIterator.MoveNext())
				{
					filterParentNode = nodeIterator.Current != null ? nodeIterator.Current.UnderlyingObject as XmlNodeCM : null;
					if (filterParentNode != null)
					{
						bool omit = XmlWithSchemaDocument.GetXmlAttribute(filterParentNode, "Lanlara:Omit", false);
						if (!omit)
						{
							dictionaryNodes.Add(filterParentNode);
							CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(filterParentNode, true);
							if (recordAnchor == currentRecord)
							{
								currentIndex = listBox.Items.Count;
							}

							listBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(filterParentNode,
											document.GetSchemaElement(filterParentNode), false, null));
						}
					}
				}
			}
			else
			{
				// Dictionary field: the selected item's record anchor is compared with the field's
				// short AnchorRef attribute. Format arguments {2} and {3} are deliberately out of
				// order: {3} is the attribute name and {2} is the record.
				XmlNodeCM itemFilterFieldNode = ((DictionaryItem)filterComboBox.Items[filterComboBox.SelectedIndex].Tag).Node;
				CAnchor itemFilterFieldRecord = XmlWithSchemaDocument.GetRecordAnchor(itemFilterFieldNode, true);

				xpathExpression = String.Format("../{0}/{1}[@{3}='{2}']", filterParentNode.Name, anchorFilter,
												itemFilterFieldRecord, SchemeAttributes.GetShortName("Lanlara:AnchorRef"));

				XPathExpression expression = navigator.Compile(xpathExpression);
				XPathNodeIterator nodeIterator = (XPathNodeIterator)navigator.Select(expression);
				while (nodeIterator.MoveNext())
				{
					filterParentNode = nodeIterator.Current != null ? nodeIterator.Current.UnderlyingObject as XmlNodeCM : null;
					if (filterParentNode != null)
					{
						bool omit = XmlWithSchemaDocument.GetXmlAttribute(filterParentNode, "Lanlara:Omit", false);
						if (!omit)
						{
							// The match is the field element, so its parent, the dictionary entry
							// itself, is what is stored and shown.
							dictionaryNodes.Add(filterParentNode.ParentNode);
							CAnchor recordAnchor = XmlWithSchemaDocument.GetRecordAnchor(filterParentNode.ParentNode, true);
							if (recordAnchor == currentRecord)
							{
								currentIndex = listBox.Items.Count;
							}

							listBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(filterParentNode.ParentNode,
											document.GetSchemaElement(filterParentNode.ParentNode), false, null));
						}
					}
				}
			}

			if (currentIndex != -1)
				listBox.SelectedIndex = currentIndex;
		}

		/// <summary>
		/// Refills the list with the entries whose filter field contains the typed text, using
		/// XPath contains, so the match is a case-sensitive substring. Unlike the other fill paths,
		/// it does not reselect the current record.
		/// </summary>
		private void applyButton_Click(object sender, EventArgs e)
		{
			dictionaryNodes.Clear();
			listBox.Items.Clear();
			// The empty row is re-added first so that the index offset in buttonOK_Click still
			// holds.
			if (referenceSchema.MinOccurs == 0 && referenceSchema.MaxOccurs == 1)
				listBox.Items.Add(Messages.Get("EmptyNode"));

			string anchorFilter = XmlWithSchemaDocument.GetSchemaAttribute(referenceSchema, "Lanlara:AnchorFilter", null).Trim('{', '}');
			XmlNodeCM filterParentNode = anchorRef.Contains("..") ? XmlWithSchemaDocument.GetNode(reference, anchorRef) : document.GetNode(anchorRef);
			XPathNavigator navigator = filterParentNode.CreateNavigator();
			string xpathExpression;

			xpathExpression = String.Format("../{0}[contains(./{1},{2})]", filterParentNode.Name, anchorFilter,
											XPathStringBuilder.QuoteXPathAttributeString(filterTextBox.Text));
			if (navigator != null)
			{
				XPathExpression expression = navigator.Compile(xpathExpression);
				XPathNodeIterator nodeIterator = (XPathNodeIterator)navigator.Select(expression);
				while (nodeIterator.MoveNext())
				{
					filterParentNode = nodeIterator.Current.UnderlyingObject as XmlNodeCM;
					if (filterParentNode != null)
					{
						bool omit = XmlWithSchemaDocument.GetXmlAttribute(filterParentNode, "Lanlara:Omit", false);
						if (!omit)
						{
							dictionaryNodes.Add(filterParentNode);

							listBox.Items.Add(XmlWithSchemaDocument.GetNodeUIName(filterParentNode,
											document.GetSchemaElement(filterParentNode), false, null));
						}
					}
				}
			}
		}
		#endregion
	}
}
