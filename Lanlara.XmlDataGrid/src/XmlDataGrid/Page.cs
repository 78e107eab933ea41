/*
 * A tab page that holds one XmlDataGrid. The page builds the grid when it is created, and one of
 * the Initialize overloads records the document, data node, schema and user. Fill later loads the
 * grid from those values, and it does so only once. Copy, cut, paste, editing and refresh calls
 * are passed on to the grid. HidePage disposes the grid, so the page must not be used after that.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Schema;
using Lanlara.Xml;

namespace Lanlara.XmlDataGrid
{
	public class Page:Nevron.UI.WinForm.Controls.NTabPage
	{
		XmlDataGrid grid;
		string gridCaption;
		XmlWithSchemaDocument document;
		XmlNodeCM node;
		XmlSchemaElement rowSchemaElement;
        List<XmlSchemaElement> columnSchemaElements;
		string userName;
		int userLevel;
        bool filled;

		public Page()
		{
			// CreateGrid is virtual and is called from the constructor. An override therefore runs
			// before the derived class's constructor body and can't use fields that the body sets.
			grid=CreateGrid();

			IsUserDefinedPage=false;

			((System.ComponentModel.ISupportInitialize)(grid)).BeginInit();

			//
			// grid
			//
			grid.Anchor=((AnchorStyles.Top | AnchorStyles.Bottom) | 
				AnchorStyles.Left) | 
				AnchorStyles.Right;
			grid.BackgroundColor=Color.White;
			grid.DataMember="";
			grid.HeaderForeColor=SystemColors.ControlText;
			grid.Location=new Point(17, 17);
			grid.Name="grid";
			grid.Size=new Size(1000, 1000);
			grid.TabIndex=0;

			// Page_Resize keeps the grid covering the whole page width and the page height minus
			// one pixel.
			Resize+=new EventHandler(Page_Resize);

			((System.ComponentModel.ISupportInitialize)(grid)).EndInit();
		}

		/// <summary>
		/// The tab text comes from the schema element's Lanlara:Caption attribute, with the element
		/// name passed as the other value. This overload leaves columnSchemaElements null, so Fill
		/// later uses the FillIn form that takes no column list.
		/// </summary>
		public virtual void Initialize(string caption, XmlWithSchemaDocument doc, XmlNodeCM data, XmlSchemaElement schemaElement, string user, int level)
		{
			Controls.Add(grid);
			grid.Document=doc;
			Text=doc.GetSchemaAttributeInternal(schemaElement, "Lanlara:Caption", schemaElement.Name);
			gridCaption=caption;
			document=doc;
			node=data;
			rowSchemaElement=schemaElement;
			userName=user;
			userLevel=level;
		}

        /// <summary>
        /// The page name is used directly as the tab text. A non-null column list makes Fill choose
        /// the FillIn form that takes columns.
        /// </summary>
        public virtual void Initialize(string caption, string pageName, XmlWithSchemaDocument doc, XmlNodeCM data, XmlSchemaElement rowSchema, List<XmlSchemaElement> schemaElements, string user, int level)
        {
            Controls.Add(grid);
            grid.Document = doc;
            Text = pageName;
            gridCaption = caption;
            document = doc;
            node = data;
            rowSchemaElement = rowSchema;
            columnSchemaElements = schemaElements;
            userName = user;
            userLevel = level;
        }

		/// <summary>
		/// The selection is cleared and the grid removed from the page before it is disposed.
		/// Afterwards grid is null, so any member that uses it will throw.
		/// </summary>
		public virtual void HidePage()
		{
			grid.SelectedRows.Clear();
            
			if(Controls.Contains(grid))
				Controls.Remove(grid);

			grid.HideGrid();
			grid.Dispose();
			grid=null;
			Hide();

			Resize-=new EventHandler(Page_Resize);
		}

		public virtual void StopEditing()
		{
			grid.StopEditing();
		}

		public void CopyText()
		{
			grid.CopyText();
		}

		public void CutText()
		{
			grid.CutText();
		}

		public void PasteText()
		{
			grid.PasteText();
		}

		public virtual void AcceptAllChanges()
		{
			grid.AcceptAllChanges();
		}

		void Page_Resize(object sender, EventArgs e)
		{
			grid.SetBounds(0, 0,
				Width, Height-1);
		}

		protected virtual XmlDataGrid CreateGrid()
		{
			return new XmlDataGrid();
		}

        public override void Refresh()
        {
            base.Refresh();
            grid.Refresh();
        }

        public virtual void Fill()
        {
            // Fill does nothing until Initialize has supplied a node. The flag is set only after
            // FillIn returns, so if FillIn throws, a later call tries again.
            if (!filled && node != null)
            {
                if (columnSchemaElements == null)
                    grid.FillIn(gridCaption, node, rowSchemaElement, document, userName, userLevel);
                else
                    grid.FillIn(gridCaption, node, rowSchemaElement, columnSchemaElements, document, userName, userLevel);
                filled = true;
            }
        }

		public XmlDataGrid Grid
		{
			get
			{
				return grid;
			}
		}

		public bool IsUserDefinedPage
		{
			get; set;
		}
	}
}
