using System;
using System.Drawing.Design;
using Lanlara.Xml;
using System.ComponentModel;

namespace Lanlara.XmlGrid
{
	/// <summary>
	/// Editor for custom dialog.
	/// </summary>
	class SimpleTypeEditor : UITypeEditor
	{
        private readonly Lanlara.Xml.UI.CustomDialogFactory customDialog;
		private readonly bool readOnly;
		private readonly XmlNodeCM xmlNode;
		public SimpleTypeEditor(Lanlara.Xml.UI.CustomDialogFactory customDlg, XmlNodeCM node, bool read)
		{
            customDialog = customDlg;
            readOnly = read;
            xmlNode = node;
		}


		/// <summary>
		/// Determines whether value property has modal custom dialog.
		/// </summary>
		public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
		{
			// Read-only fields get no dialog button even when a dialog is configured.
			if (customDialog != null && !readOnly)
				return System.Drawing.Design.UITypeEditorEditStyle.Modal;

            return base.GetEditStyle(context);
		}

		/// <summary>
		/// Calls custom dialog do edit value.
		/// </summary>
		public override Object EditValue(ITypeDescriptorContext context, IServiceProvider provider, Object value)
		{
			// A null value reaches the dialog as an empty string; the dialog's result becomes the
			// new value.
			if (customDialog != null)
				return customDialog.Edit(xmlNode, value==null?"":value.ToString());
			
			return base.EditValue(context, provider, value);
		}

		/// <summary>
		/// Determines whether ui editor can paint value property with "Value viewing".
		/// </summary>
		public override bool GetPaintValueSupported(ITypeDescriptorContext context)
		{
			// Returning false keeps the grid from calling PaintValue.
			return false;
		}

		/// <summary>
		/// Paints in value view some icon.
		/// </summary>
		public override void PaintValue(System.Drawing.Design.PaintValueEventArgs e)
		{
            System.Drawing.Bitmap bitmap = XmlGrid.xmlattribute;
            System.Drawing.Rectangle rect = e.Bounds;

            rect.Offset(100, 1);

            bitmap.MakeTransparent();
            e.Graphics.DrawImage(bitmap, rect);				
		}
	}
}
