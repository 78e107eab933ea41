/*
 * A drop-down choice editor that a data grid cell hosts. It takes the cell's value from the grid,
 * fills its choices from the table's current XML node, and reports its text back as the edited
 * value. When it would run past the bottom of the grid, it moves itself up. Copy, cut and paste go
 * through the system clipboard as plain text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.XmlDataGrid
{
	public class GridMultiChoiceComboBox : ChoiceDropDownControl, CustomEditControl
	{
		protected readonly XmlDataTable dataTable;
		readonly XmlWithSchemaDocument xmlDoc;
		readonly XmlSchemaElement nodeSchema;

		public GridMultiChoiceComboBox(XmlWithSchemaDocument doc, XmlDataTable table, XmlSchemaElement nodeSchema)
			: base(nodeSchema)
		{
			xmlDoc=doc;
			dataTable=table;
			this.nodeSchema=nodeSchema;
		}

		#region Custom edit control interface
		object CustomEditControl.Value
		{
			get
			{
				return Text;
			}

			set
			{
				// A DBNull cell value can't be cast to string, so it is turned into an empty
				// string before the choices are filled.
				if(value.GetType()==typeof (DBNull))
					Fill(dataTable.CurrentXmlNode, "");
				else
					Fill(dataTable.CurrentXmlNode, (string)value);

				DataGrid grid=dataTable.Grid;

				// For example, at Y=300 with Height=150 inside a grid 400 high, 450 > 400, so the
				// control moves up to Y=150. If moving up gives a negative Y, it is pinned at 32
				// and made 32 shorter.
				if(Location.Y + Height>grid.Height)
				{
					Point location=Location;
					location.Y-=Height;

					if(location.Y<0)
					{
						location.Y=32;
						Height-=32;
					}

					Location=location;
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
			IDataObject dt=Clipboard.GetDataObject();

			if(dt!=null)
				Text=(String) dt.GetData(typeof(String));
		}
		#endregion		
	}
}
