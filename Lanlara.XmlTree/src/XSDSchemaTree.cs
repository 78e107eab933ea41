/*
 * A tree-view control that displays a schema as nodes. FillTree opens the schema from SchemaPath
 * or, failing that, from SchemaAsString, and builds a SchemaTreeItem root filled according to the
 * display flags. It then places either that root or its children at the top level. InitTree builds
 * the image list used for node icons, and NodeCreating passes each node being created, with a
 * CancelEventArgs, to subscribers. The flags are read only while the tree is filled, so they must
 * be set before RefreshTree.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using Lanlara.Xml;
using System.Xml.Schema;
using Lanlara.ResourceLibrary;
using Lanlara.XmlTree;

namespace Lanlara.XmlTree
{
    public class XSDSchemaTree : XmlTree
    {
        public delegate void TreeNodeCreatingHandler(TreeNode treeNode, CancelEventArgs e);
        public event TreeNodeCreatingHandler NodeCreating;

        private IContainer components;

        public XSDSchemaTree()
        {
            InitializeComponent();

            // This constructor loads nothing; set SchemaPath or SchemaAsString and call
            // RefreshTree to fill the tree.
            SchemaPath = null;
            SchemaAsString = null;
            NamesFromCaption = false;
            ShowNonLocalizedIcons = false;
            ShowSimpleTypes = true;
            GetCaptionFromResources = true;
            GetCaptionFromSchema = false;
            ShowRoot = true;
            ShowOmit = false;
            ShowEnumMembers = true;
            if (!DesignMode)
            {
                InitTree();
            }
        }
        public XSDSchemaTree(string schemaPath)
        {
            InitializeComponent();

            SchemaAsString = null;
            NamesFromCaption = false;
            ShowNonLocalizedIcons = false;
            ShowSimpleTypes = true;
            GetCaptionFromResources = true;
            GetCaptionFromSchema = false;
            ShowRoot = true;
            ShowOmit = false;
            ShowEnumMembers = true;
            InitTree();
            LoadSchema(schemaPath);
        }

        private void InitTree()
        {
            ImageList imageList = new ImageList();
            // Images get their indices in the order they are added, so inserting or reordering an
            // entry shifts every later index.
            imageList.Images.Add(ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.таблица.ico", new Size(16, 16)));//0
            imageList.Images.Add(ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.папка2.ico", new Size(16, 16)));//1
            imageList.Images.Add(Util.GetOverlayImage(ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.папка2.ico", new Size(16, 16)), ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.shortcut.ico", new Size(16, 16))));//2

            Image omitIcon = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.удалить.ico", new Size(16, 16));
            // Shrunk to 10x10 so it is smaller than the 16x16 icons it is combined with.
            omitIcon = omitIcon.GetThumbnailImage(10, 10, null, IntPtr.Zero);
            
            imageList.Images.Add(Util.GetOverlayImage(ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.таблица.ico", new Size(16, 16)), omitIcon));//3
            imageList.Images.Add(Util.GetOverlayImage(ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.папка2.ico", new Size(16, 16)), omitIcon));//4
            imageList.Images.Add(Util.GetOverlayImage(ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.папка2.ico", new Size(16, 16)), omitIcon));//5
            ImageList = imageList;
        }

        private void LoadSchema(string path)
        {
            SchemaPath = path;
            FillTree();
        }

        private void FillTree()
        {
            // Redrawing is suspended, and UnsubscribeEvents and SubscribeEvents bracket the
            // rebuild so node changes happen with those handlers detached.
            BeginUpdate();

            UnsubscribeEvents();
            Nodes.Clear();

            // SchemaPath takes precedence. When neither source is set, the previously loaded
            // schema, initially an empty Schema, is shown again.
            if (SchemaPath != null)
            {
                schema = Schema.Open(SchemaPath);
            }
            else if (!String.IsNullOrEmpty(SchemaAsString))
            {
                schema = Schema.OpenAsString(SchemaAsString);
            }

            // The callback forwards each node's creation to NodeCreating.
            SchemaTreeItem root = new SchemaTreeItem(root_NodeCreating) { Type = schema, ShowCaption = NamesFromCaption };

            root.Fill(GetCaptionFromResources, GetCaptionFromSchema, ShowSimpleTypes, ShowNonLocalizedIcons, ShowOmit, ShowEnumMembers);
            if (ShowRoot)
            {
                Nodes.Add(root);
            }
            else
            {
                // When the root is hidden its child nodes are moved to the top level, and the
                // selection below goes to the first of them.
                TreeNode[] children = new TreeNode[root.Nodes.Count];
                // Copied to an array first, because removing a node changes root.Nodes and a
                // collection cannot be enumerated while it changes.
                root.Nodes.CopyTo(children, 0);
                foreach (TreeNode child in children)
                {
                    child.Remove();
                    Nodes.Add(child);
                }
            }
            root.Expand();

            SubscribeEvents();

            EndUpdate();

            // Selection is set after EndUpdate. With a hidden root and no children, nothing is
            // selected.
            SelectedNode = ShowRoot ? root : (Nodes.Count > 0 ? Nodes[0] : null);
        }

        /// <summary>
        /// Reopens the schema from its source on every call, so changes to the file, the string or
        /// the display flags show up only after this.
        /// </summary>
        public void RefreshTree()
        {
            FillTree();
        }

        /// <summary>
        /// When no handler is subscribed, e is left unchanged.
        /// </summary>
        void root_NodeCreating(TreeNode treeNode, CancelEventArgs e)
        {
            if (NodeCreating != null)
                NodeCreating(treeNode, e);
        }

        public string SchemaPath { get; set; }
        public string SchemaAsString { get; set; }
        public Schema Schema
        {
            get { return schema; }
        }
        /// <summary>
        /// Initialised so FillTree has a schema to show even when no source has been set.
        /// </summary>
        private Schema schema = new Schema();
        public bool NamesFromCaption { get; set; }
        public bool ShowNonLocalizedIcons { get; set; }
        public bool ShowSimpleTypes { get; set; }
        public bool GetCaptionFromResources { get; set; }
        public bool GetCaptionFromSchema { get; set; }
        public bool ShowRoot { get; set; }
        public bool ShowOmit { get; set; }
        public bool ShowEnumMembers { get; set; }

        /// <summary>
        /// Disposes the component container before the base control's own disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
