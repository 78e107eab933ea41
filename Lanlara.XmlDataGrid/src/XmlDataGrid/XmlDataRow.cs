/*
 * Binds one grid row to an XML node so cell edits can be checked against the schema and written
 * back. Column 0 and the last column carry no node path. A data column c maps to TagNames[c-1] and
 * TagNamesFullPaths[c-1], which must be set together with XML before any save, verify or paste.
 * Verify checks ';'-separated pieces against the simple types of the column's nodes. The save
 * overloads write text, single references or reference collections, skipping nodes whose VisibleIf
 * check fails.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using Lanlara.Xml;
using Lanlara.LogRoute;
using System.Windows.Forms;

namespace Lanlara.XmlDataGrid
{
	public class XmlDataRow:DataRow
	{
		protected XmlNodeCM xmlNode;			// non-strict link between row and node (with deletion, clean-up)
		protected XmlNodeCM xmlParentNode;		// root node for the node (for add row operation)
		protected XmlWithSchemaDocument document;

		public XmlDataRow(DataRowBuilder rb,XmlWithSchemaDocument doc)
			:base(rb)
		{
			document = doc;			// document if the node is available
		}
		#region Ctb,Cut,paste
		public void CopyText(int column)
		{
			Clipboard.SetDataObject(ItemArray[column]);
		}
		public void CutText(int column)
		{
			Clipboard.SetDataObject(ItemArray[column]);
			// Only the row cell is emptied; the XML nodes keep their text.
			this[column]="";
		}
		public virtual void PasteText(int column)
		{
			IDataObject iData = Clipboard.GetDataObject();
			if(iData != null)
			{
				string pasteString = (string)iData.GetData(typeof(string));
				this[column]=pasteString;
				// The cell is accepted first so that a failed write can restore it from the node
				// text and accept again.
				AcceptChanges();
				List<XmlNodeCM> itemNodes = GetNodesByTagNamesFullPath(xmlNode, column);
				// Each node of the column gets the whole pasted string; a node that rejects it
				// shows the error and puts its own text back into the cell.
				foreach(XmlNodeCM itemNode in itemNodes)
					try
					{
						document.SetInnerText(itemNode,pasteString,true,true);
					}
					catch (Exception ex)
					{
						MessagesGUI.DisplayError(ex);
						this[column]=itemNode.InnerText;
						AcceptChanges();
					}
			}
		}
		#endregion		
		#region Save Changes
		/// <summary>
		/// Current modified rows saved to the xmlNode
		/// </summary>
		public virtual void SaveChangesToXml()
		{
			AcceptChanges();
			// Writes each data column, from 1 to Length-2, without replacing reference collections
			// and with acceptChanges set, so a failed node write is handled inside rather than
			// rethrown.
			for(int i=1;i<ItemArray.Length-1;i++)
			{
				object itemValue = ItemArray[i];
				List<XmlNodeCM> itemNodes = GetNodesByTagNamesFullPath(xmlNode, i);
				SaveItemChangesToXml(this, itemNodes, itemValue, i, false, true);
			}
		}

		public virtual void SaveItemChangesToXml()
		{
			AcceptChanges();
			// The column comes from the grid's current cell, so only the cell being edited is
			// saved.
			int colNumber = ((XmlDataTable)Table).Grid.CurrentCell.ColumnNumber;
			// Only data columns have a node path, so the first and last columns are skipped.
			if(colNumber>=1 && colNumber<ItemArray.Length-1)
			{
				List<XmlNodeCM> itemNodes = GetNodesByTagNamesFullPath(xmlNode, colNumber);
				SaveItemChangesToXml(this,itemNodes,ItemArray[colNumber],colNumber,false,true);
			}
		}

		public static void SaveChangesToXml(XmlDataRow row,XmlNodeCM node,object[] itemArray)
		{
			// Form for a given node and values: reference collections are replaced and write
			// errors propagate to the caller.
			for(int i=1;i<itemArray.Length-1;i++)
			{
				object itemValue = itemArray[i];
				List<XmlNodeCM> itemNodes = row.GetNodesByTagNamesFullPath(node, i);
				SaveItemChangesToXml(row, itemNodes, itemValue, i, true, false);
			}
		}

		public static void SaveItemChangesToXml(XmlDataRow row,XmlNodeCM node,object value,int colNumber,bool changeRefs, bool acceptChanges)
		{
			// Resolves the column's nodes under node and delegates with reference collections
			// changed and errors propagated.
			List<XmlNodeCM> itemNodes = row.GetNodesByTagNamesFullPath(node, colNumber);
			SaveItemChangesToXml(row,itemNodes, value,colNumber,true,false);
		}

		public static void SaveItemChangesToXml(XmlDataRow row,List<XmlNodeCM> itemNodes,object value,int colNumber,bool changeRefs, bool acceptChanges)
		{
            XmlDataGrid.MultiNodesItem multiNodesItem = value as XmlDataGrid.MultiNodesItem;
			// Check references for the multi nodes item
			if(multiNodesItem!=null)
			{
				// Nodes and values are paired from their ends: with 3 nodes and 2 values, node 2
				// gets value 1, node 1 gets value 0 and node 0 gets null.
				int iNode = multiNodesItem.nodes.Count - 1;
                int iValue = multiNodesItem.values.Count - 1;
                // iNode and iValue can has different sizes (if the node contain both Lanlara:AnchorRef and in SimpleValue)
                while (iNode >= 0)
                {
                    XmlNodeCM itemNode = multiNodesItem.nodes[iNode];
                    string itemValue = iValue >= 0 ? multiNodesItem.values[iValue] : null;

                    try
                    {
                        XmlSchemaElement element = row.document.GetSchemaElement(itemNode);
                        string sVisibleIf = row.document.GetSchemaAttributeInternal(element, "Lanlara:VisibleIf", null);
                        if (row.document.CheckVisibleIf(itemNode, sVisibleIf))
                        {
                            // Elements with both AnchorRef and ComboBoxSelection read the value as
                            // the anchor of a dictionary record and have their reference changed;
                            // a null value leaves them untouched.
                            if (row.document.HasSchemaAttributeInternal(element, "Lanlara:AnchorRef") && row.document.HasSchemaAttributeInternal(element, "Lanlara:ComboBoxSelection"))
                            {
                                CAnchor anchor = itemValue != null ? CAnchor.CreateNew(itemValue) : CAnchor.Empty();
                                if (!anchor.IsEmpty())
                                {
                                    XmlNodeCM refNode = row.document.GetDictionaryRecord(anchor);
                                    row.document.ChangeReference(itemNode, refNode);
                                }
                            }
                            else if (itemValue != null)
                                row.document.SetInnerText(itemNode, itemValue, true, true);
                        }
                    }
                    catch (Exception ex) { Log.Write(ex); if (!acceptChanges) throw; }
                    iNode--;
                    iValue--;
                }
				return;
			}
		
			// Every visible node gets the same value: a RefNodeItem sets or clears one reference,
			// a RefsNodeItem replaces the reference collection only when changeRefs is set, and
			// anything else is written as text.
			foreach(XmlNodeCM itemNode in itemNodes)
			{
				XmlSchemaElement element = row.document.GetSchemaElement(itemNode);
				string sVisibleIf = row.document.GetSchemaAttributeInternal(element, "Lanlara:VisibleIf", null);
				if(row.document.CheckVisibleIf(itemNode, sVisibleIf))
				{
					XmlDataGrid.RefNodeItem refNodeItem = value as XmlDataGrid.RefNodeItem;
					XmlDataGrid.RefsNodeItem refsNodeItem = value as XmlDataGrid.RefsNodeItem;
					// On failure, a reference item, or a node with no schema element that holds an
					// anchor reference, has the item's record anchor applied again if there is
					// one. Any other failure restores the cell from the node text when
					// acceptChanges is set and is rethrown otherwise.
					try
					{
						if(refNodeItem != null)
						{
							if(refNodeItem.node != null)
							{
								CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(refNodeItem.node, true);
								if(!anchor.IsEmpty())
								{
									XmlNodeCM refNode = row.document.GetDictionaryRecord(anchor);
									row.document.ChangeReference(itemNode, refNode);
								}
							}
							else
							{
								row.document.ChangeReference(itemNode, null);				
							}
						}
						else if(refsNodeItem!= null)
						{
							if(changeRefs)
							{
								List<XmlNodeCM> referencedNodes =new List<XmlNodeCM>();
								// Each child of the item node whose anchor reference resolves to a
								// dictionary record adds one reference; children without one are
								// skipped.
								if(refsNodeItem.node!=null)
								{
									foreach(XmlNodeCM child in refsNodeItem.node.ChildNodes)
									{
                                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(child, true);
										if(!anchor.IsEmpty())
										{
											XmlNodeCM refNode = row.document.GetDictionaryRecord(anchor);
											if(refNode!=null)
												referencedNodes.Add(refNode);
										}
									}
									row.document.ChangeReferencesCollection(itemNode, referencedNodes);
								}
							}
						}
						else
						{
							row.document.SetInnerText(itemNode, value.ToString(), true, true);
						}
					}
					catch 
					{
						// Undo anchor
						if((refNodeItem!=null || (element==null && !XmlWithSchemaDocument.GetRecordAnchorRef(itemNode,true).IsEmpty())))
						{
							// Reference not been find => assign parent anchor
							if(refNodeItem!=null && refNodeItem.node!=null)
							{
                                CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(refNodeItem.node, true);
								if(!anchor.IsEmpty())
								{
									XmlNodeCM refNode = row.document.GetDictionaryRecord(anchor);
									row.document.ChangeReference(itemNode, refNode);				
								}
							}
						}
						// Undo
						else if(acceptChanges) row[colNumber] = itemNode.InnerText;
						else throw;
						if(acceptChanges) row.AcceptChanges();
					}
				}
			}
		}
		#endregion

		#region VERIFY
		public virtual bool Verify()
		{
			return Verify(this,xmlNode,ItemArray);
		}
		public virtual bool VerifyItem()
		{
			// Column 0 and the last column have no node and report false.
			int colNumber = ((XmlDataTable)Table).Grid.CurrentCell.ColumnNumber;
			if(colNumber<1 || colNumber>=ItemArray.Length-1)
				return false;
			List<XmlNodeCM> itemNodes = GetNodesByTagNamesFullPath(xmlNode, colNumber);
			return VerifyItem(this,itemNodes,ItemArray[colNumber],colNumber);
		}

		/// <summary>
		/// Stops at the first invalid column, whose error VerifyItem has already shown.
		/// </summary>
		public static bool Verify(XmlDataRow row,XmlNodeCM node,object[] itemArray)
		{
			// Index i runs over the data columns; VerifyItem receives the table column i+1.
			for(int i=0;i<itemArray.Length-2;i++)
			{
				object itemValue = itemArray[i+1];
				List<XmlNodeCM> itemNodes = row.GetNodesByTagNamesFullPath(node, i+1);
				if(!VerifyItem(row, itemNodes, itemValue, i + 1))
					return false;
			}
			return true;
		}

		public static bool VerifyItem(XmlDataRow row,XmlNodeCM node,object value,int colNumber)
		{
			List<XmlNodeCM> itemNodes = row.GetNodesByTagNamesFullPath(node, colNumber);
			return VerifyItem(row,itemNodes,value,colNumber);
		}

		public static bool VerifyItem(XmlDataRow row,List<XmlNodeCM> itemNodes,object value,int colNumber)
		{
			// A non-string value leaves values null, so no node is checked and the result is true.
			string sValue = value as string;
			if(value == DBNull.Value) 
				return true;		// value not setted
			string[] values = sValue==null?null:sValue.Split(';');
			int valCounter=0;
			// Pieces go to nodes in order: "1;x" with two nodes checks "1" against the first and
			// "x" against the second; nodes beyond the last piece are not checked.
			foreach(XmlNodeCM itemNode in itemNodes)
			{
				if(value == DBNull.Value) 
					valCounter++;
				else if(values!=null && valCounter < values.Length)
				{
					string errorMessage = null;
					if(row.document.IsBadValueOfSimpleType(itemNode, values[valCounter], ref errorMessage))
					{
						// The schema Caption names the field in the message, falling back to the
						// column's tag name.
						string caption = row.document.GetSchemaAttributeInternal(row.document.GetSchemaElement(itemNode),"Lanlara:Caption", row.TagNames[colNumber - 1]);
						string message = string.Format(Lanlara.Xml.Messages.Get("InvalidValue"), caption, errorMessage);
						MessagesGUI.DisplayError(message);
						return false;
					}
					valCounter++;
				}
			}
			return true;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Check if row or column data changed
		/// </summary>
		/// <param name="row">Row in data table</param>
		/// <param name="col">Column data</param>
		/// <returns>Data changed </returns>
		public static bool HasColumnChanged(DataRow row, DataColumn col, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase, bool ignoreWhitespace = false)
		{
			bool result;
			// Two non-null values are compared as strings, by default ignoring case, so "Abc"
			// against "abc" is no change; with ignoreWhitespace, " abc " matches too. If either
			// side is DBNull, object Equals decides, so DBNull against "x" counts as a change.
			if (row[col, DataRowVersion.Original] != DBNull.Value && row[col, DataRowVersion.Current] != DBNull.Value)
			{
				string s1, s2;
				s1 = row[col, DataRowVersion.Original].ToString();
				s2 = row[col, DataRowVersion.Current].ToString();
				if (ignoreWhitespace)
				{
					s1 = s1.Trim();
					s2 = s2.Trim();
				}
				result = s1.Equals(s2, stringComparison);
			}
			else
				result = row[col, DataRowVersion.Original].Equals(row[col, DataRowVersion.Current]);

			return !result;
		}
		public static bool HasColumnChanged(DataRow row, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase, bool ignoreWhitespace = false)
		{
			int columnNumber = 0;
			foreach (DataColumn col in row.Table.Columns)
			{
				// Column 0 and the column named by the XmlDataGridIndexColumn message are never
				// reported as changed.
				if (HasColumnChanged(row, col, stringComparison, ignoreWhitespace) && col.ColumnName != Lanlara.Xml.Messages.Get("XmlDataGridIndexColumn") && columnNumber != 0)
					return true;
				columnNumber++;
			}
			return false;
		}
		#endregion

		private List<XmlNodeCM> GetNodesByTagNamesFullPath(XmlNodeCM node,int column)
		{
			string nodePath = XmlWithSchemaDocument.GetFullNodePath(node);
			// The stored full path must begin with this node's own path plus one separator
			// character; only the remainder is looked up under the node, and column must be 1 or
			// more.
			String childNodePath = TagNamesFullPaths[column-1].Substring(nodePath.Length+1);
			return XmlWithSchemaDocument.GetNodesBySchemaPath(node, childNodePath);
		}

		public XmlNodeCM XML
		{
			set
			{
				xmlNode = value;
				// Remembers the parent so new rows can be added under it.
				xmlParentNode = xmlNode==null?null:xmlNode.ParentNode;
			}
			get
			{
				return xmlNode;
			}
		}
		public XmlNodeCM ParentXML
		{
			get
			{
				return xmlParentNode;
			}
		}
		public string[] TagNames { get; set; }
		public string[] TagNamesFullPaths { get; set; }
	}
}
