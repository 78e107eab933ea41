/*
 * Shows a set of property descriptors in a PropertyGrid inside a modal window of its own.
 * EditValue wraps the descriptors in a CollectionEditorEntry as the grid's selected object and
 * titles the window from the owner node or the edited property. It shows the window through the
 * editor service when there is one. The incoming value is returned as it came, so the edited
 * property itself is never replaced.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Lanlara.XmlGrid
{
    /// <summary>
    /// Opens the nodes of a repeated child in a window of their own, one property each; read-only
    /// when IsReadOnly is set.
    /// </summary>
    public class CollectionEditor : UITypeEditor
    {
        private readonly PropertyDescriptorCollection items;
        /// <summary>
        /// Null when the one-argument constructor is used; the title then comes from the context
        /// instead.
        /// </summary>
        private readonly XmlGridNodeSchemaBinded ownerNode;

        public CollectionEditor(PropertyDescriptorCollection items)
        {
            this.items = items;
        }

        public CollectionEditor(PropertyDescriptorCollection items, XmlGridNodeSchemaBinded ownerNode)
            : this(items)
        {
            this.ownerNode = ownerNode;
        }

        public bool IsReadOnly { get; set; }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            using (Form form = new Form())
            {
                PropertyGrid grid = new PropertyGrid();
                grid.Dock = DockStyle.Fill;
                grid.ToolbarVisible = false;
                grid.PropertySort = PropertySort.NoSort;
                grid.SelectedObject = new CollectionEditorEntry(items);
                // A disabled grid takes no input, so with IsReadOnly set the values are shown but
                // cannot be changed.
                grid.Enabled = !IsReadOnly;
                form.Controls.Add(grid);
                // The title is the owner node's displayedName if there is an owner, otherwise the
                // edited property's display name, otherwise empty.
                form.Text = ownerNode != null ? ownerNode.displayedName : (context != null && context.PropertyDescriptor != null ? context.PropertyDescriptor.DisplayName : "");
                form.Size = new Size(400, 400);
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowInTaskbar = false;

                // With no provider or no editor service, the form is shown with plain ShowDialog
                // and no owner window.
                IWindowsFormsEditorService svc = provider != null ? (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService)) : null;
                if (svc != null)
                    svc.ShowDialog(form);
                else
                    form.ShowDialog();
            }
            return value;
        }
    }

    /// <summary>
    /// The object the collection editor's grid shows: the properties of the collection's nodes.
    /// </summary>
    public class CollectionEditorEntry : XmlGridNodesCollection
    {
        public CollectionEditorEntry(PropertyDescriptorCollection items)
            : base(items)
        {
        }
    }
}
