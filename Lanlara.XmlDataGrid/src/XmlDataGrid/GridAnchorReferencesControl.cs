/*
 * Turns the anchor references picker into a grid cell editor. Assigning Value builds the reference
 * dictionary for the cell's schema element, restores the previous selection, and sizes and places
 * the dropdown inside the grid. Reading Value maps the typed text back to a dictionary record.
 * When the document is null, assigning Value does nothing.
 */
using System;
using System.Collections.Generic;
using Lanlara.Xml;
using Lanlara.XmlGrid;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Drawing;
using Lanlara.LogRoute;

namespace Lanlara.XmlDataGrid
{
	public class GridAnchorReferencesControl:AnchorReferencesControl,CustomEditControl
	{
		protected readonly XmlDataTable dataTable;

		public GridAnchorReferencesControl(XmlWithSchemaDocument doc,XmlDataTable table,XmlSchemaElement element)
		{
			xmlDoc=doc;
			dataTable=table;
			nodeSchema=element;
			// Mono refuses a window whose text is null, and Text is oldValueAsString until the
			// first value.
			oldValueAsString="";
		}

		#region CustomEditControl Members
		object CustomEditControl.Value
		{
			get
			{
				// Returns null unless the setter has built a dictionary and one entry text equals
				// Text exactly; Entities() and Values() are parallel, so index i pairs a text with
				// its record node.
				XmlDataGrid.RefNodeItem refNodeItem = null;
				if(dictRestriction != null)
				{
					string s = Text;
					for(int i=0;i<dictRestriction.Entities().Length;i++)
					{
						XmlNodeCM recordNode = (XmlNodeCM)dictRestriction.Values()[i];
						if(s == dictRestriction.Entities()[i])
						{
							refNodeItem = new XmlDataGrid.RefNodeItem(s, recordNode);
							break;
						}
					}
				}
				return refNodeItem;
			}
			set
			{
				if(xmlDoc != null)
				{
					string refPath=xmlDoc.GetSchemaAttributeInternal(nodeSchema,"Lanlara:AnchorRef",null);
					string selectionPath = xmlDoc.GetSchemaAttributeInternal(nodeSchema,"Lanlara:ComboBoxSelection",null);
					XmlNodeCM xNode = dataTable.CurrentXmlNode;
					if(xNode == null) 
					{
						// Without a current row node, the first node at the element's schema path
						// serves as context; if there is none, the previous dictionary stays in
						// use.
						List<XmlNodeCM> xNodes  = xmlDoc.GetNodesBySchemaPath(XmlWithSchemaDocument.GetFullNodePath(nodeSchema));
						if(xNodes.Count > 0)
							xNode = xNodes[0];
					}
					if(xNode != null)
					{
						dictRestriction = new XmlNodeSchemaBinded.DictionaryReferences(xmlDoc,xNode, refPath!=null? xmlDoc.GetNode(refPath):null,selectionPath,nodeSchema.MinOccurs == 0);
						enumRestriction = dictRestriction;
					}
					// A DBNull value clears the old value and anchor left by the previous cell.
					if(value.GetType() != typeof(DBNull))
					{
						oldValueAsString = value.ToString();
						oldValueAnchor = XmlWithSchemaDocument.GetRecordAnchorRef(dataTable.CurrentXmlNode,true);
					}
					else
					{
						oldValueAsString = "";
						oldValueAnchor = CAnchor.Empty();
					}
					Initialize(dataTable.CurrentXmlNode == null);
					// Only when the current node gave no anchor is the item chosen from the value
					// itself: by record anchor for a RefNodeItem that has one, otherwise by text.
					if(oldValueAnchor.IsEmpty()) 
					{
						XmlDataGrid.RefNodeItem refNodeItem = value as XmlDataGrid.RefNodeItem;
						CAnchor anchor = refNodeItem != null ? XmlWithSchemaDocument.GetRecordAnchor(refNodeItem.node) : CAnchor.Empty();
						if(!anchor.IsEmpty()) 
						{
							SelectItem(anchor);
						}
						else 
						{
							SelectItem(value.ToString(),true);
						}
					}
					if(this.Height < 400)
					{
						this.Height = 400;
						referencesListBox.Height = Height - filterTextBox.Height - (Controls.Contains(nodePageNavigator)?nodePageNavigator.Height:0) - 5;
						
						nodePageNavigator.Location = new Point(nodePageNavigator.Location.X,referencesListBox.Height+25);
						nodePageNavigator.Height = 60;
					}
					DataGrid parentGrid = dataTable.Grid;
					// move up the dropdown list within the grid upbounds
					if(Location.Y + Height > parentGrid.Height)
					{
						Point pt = Location;
						pt.Y-=Height;
						if(pt.Y<0)
						{
							pt.Y = 32;		// Row height
							Height -= 32;
						}
						Location = pt;
					}
					
				}
			}
		}
		void CustomEditControl.Copy()
		{
			Clipboard.SetDataObject(Text);
		}
		void CustomEditControl.Cut()
		{
			Clipboard.SetDataObject(Text);
		}
		void CustomEditControl.Paste()
		{
			IDataObject obj = Clipboard.GetDataObject();
			if(obj != null)
				Text = (string)obj.GetData(typeof(string));
		}
		#endregion
	}
}
