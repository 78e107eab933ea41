using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Lanlara.XmlTree
{
    /// <summary>
    /// A TreeView whose nodes can be selected several at a time: a click selects one node,
    /// Ctrl+click adds or removes a node, Shift+click selects the visible nodes between the last
    /// selected node and the clicked one. Selected nodes are painted with the highlight colours;
    /// their own colours are kept in selectedNodesSavedColors and given back when they leave the
    /// selection.
    /// </summary>
    public class MultiSelectTreeview : TreeView
    {
        private List<TreeNode> selectedNodes = new List<TreeNode>();
        private TreeNode lastNode;
        private const int WM_DESTROY = 0x0002;

        protected Dictionary<TreeNode, Color> selectedNodesSavedColors = new Dictionary<TreeNode, Color>();

        /// <summary>
        /// The native tree draws lines and plus signs itself; the flag tells whether they are wanted.
        /// </summary>
        public bool CustomDraw { get; set; }

        public List<TreeNode> SelectedNodes
        {
            get { return selectedNodes; }
            set
            {
                ClearSelectedNodes();
                if (value != null)
                    foreach (TreeNode node in value)
                        ToggleNode(node, true);
            }
        }

        public void ClearSelectedNodes()
        {
            foreach (TreeNode node in selectedNodes.ToArray())
                ToggleNode(node, false);
        }

        /// <summary>
        /// Puts the node into the selection (select true) or takes it out (false).
        /// </summary>
        public void ToggleNode(TreeNode node, bool select)
        {
            if (select)
            {
                if (selectedNodes.Contains(node))
                    return;
                selectedNodes.Add(node);
                selectedNodesSavedColors[node] = node.BackColor;
                node.BackColor = SystemColors.Highlight;
                node.ForeColor = SystemColors.HighlightText;
                lastNode = node;
            }
            else
            {
                if (!selectedNodes.Remove(node))
                    return;
                Color color;
                if (selectedNodesSavedColors.TryGetValue(node, out color))
                {
                    node.BackColor = color;
                    selectedNodesSavedColors.Remove(node);
                }
                node.ForeColor = Color.Empty;
            }
        }

        /// <summary>
        /// Collapses the node; its descendants leave the selection, since they are no longer seen.
        /// </summary>
        public void CollapseNode(TreeNode node)
        {
            foreach (TreeNode selected in selectedNodes.ToArray())
                for (TreeNode parent = selected.Parent; parent != null; parent = parent.Parent)
                    if (parent == node)
                    {
                        ToggleNode(selected, false);
                        break;
                    }
            node.Collapse();
        }

        public void ExpandAllNodes(List<TreeNode> nodes)
        {
            foreach (TreeNode node in nodes.ToArray())
                node.ExpandAll();
        }

        /// <summary>
        /// Mono's TreeView answers, once its window is gone, with the node selected before the
        /// window was made; the current node is handed back to it, so that a caller reading the
        /// selection after its dialog closed gets the node picked.
        /// </summary>
        /// <summary>
        /// Mono's TreeView answers, once its window is gone, with the node selected before the
        /// window was made; the current node is handed back to it when the window goes, so that a
        /// caller reading the selection after its dialog closed gets the node picked.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            TreeNode selected = m.Msg == WM_DESTROY ? SelectedNode : null;
            base.WndProc(ref m);
            if (selected != null && !IsHandleCreated && SelectedNode != selected)
                SelectedNode = selected;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A Ctrl+click on the node that is already the tree's current one raises no
            // AfterSelect, so it is toggled here.
            TreeNode node = GetNodeAt(e.X, e.Y);
            if (node != null && node == SelectedNode && e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) != 0)
                ToggleNode(node, !selectedNodes.Contains(node));
            base.OnMouseDown(e);
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            if (node != null)
            {
                if ((ModifierKeys & Keys.Control) != 0)
                {
                    ToggleNode(node, !selectedNodes.Contains(node));
                }
                else if ((ModifierKeys & Keys.Shift) != 0 && lastNode != null && lastNode.TreeView == this)
                {
                    TreeNode from = lastNode;
                    bool down = from.Bounds.Y <= node.Bounds.Y;
                    ClearSelectedNodes();
                    for (TreeNode n = from; n != null; n = down ? n.NextVisibleNode : n.PrevVisibleNode)
                    {
                        ToggleNode(n, true);
                        if (n == node)
                            break;
                    }
                    lastNode = from;
                }
                else
                {
                    ClearSelectedNodes();
                    ToggleNode(node, true);
                }
            }
            base.OnAfterSelect(e);
        }
    }
}
