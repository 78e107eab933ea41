/*
 * A WinForms tree view that displays an XmlWithSchemaDocument. FillIn builds the top level from
 * the document root and its schema, and deeper levels are built on demand: BeforeExpand rebuilds a
 * node's children and AfterCollapse discards grandchildren. Every displayed XmlTreeNode is
 * registered in xmlNodesToTreeNodes under its XML node, so the document's insert, remove, change,
 * reference and partial-load handlers can find the matching tree node directly. Menu and keyboard
 * actions (sort, expand, create, copy, cut, paste, delete, edit dictionary references) check
 * schema flags such as Creatable, ReadOnly and AnchorRef before calling document operations.
 * FillIn detaches all handlers while it rebuilds and reattaches them at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.LogRoute;
using Lanlara.ResourceLibrary;
using Lanlara.WinAPI;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.XmlTree
{
    public class XmlTree : MultiSelectTreeview
    {
        /// <summary>
        /// The document shown by the tree. FillIn sets it and moves the document event
        /// subscriptions to it, and Clear(true, ...) sets it to null. Most members use it without a
        /// null check, so FillIn must have run before menus, clipboard actions or document events
        /// reach the control.
        /// </summary>
        protected XmlWithSchemaDocument document;
        /// <summary>
        /// XML node recorded by CopySelectedNode or CutSelectedNode and consumed by Paste. CopyMode
        /// records which of the two set it, and Clear resets it.
        /// </summary>
        private XmlNodeCM nodeToCopy;
        private bool CopyMode;
        /// <summary>
        /// AnchorRef schema attribute of the node under the cursor, read when the context menu is
        /// built. IsChangeableReference may rewrite it through its ref parameter, and the
        /// dictionary-reference menu handlers later pass the stored value to DoDictionaryRefChange.
        /// A menu built for another node overwrites it.
        /// </summary>
        private string anchorRef;
        private string currentDictionaryName;
        /// <summary>
        /// Anchors allowed by the current FilterRefNode, or null when there is no filter. Expand
        /// adds a dictionary child only if its record anchor is in this list, and FillIn(doc, name)
        /// and RefreshChildren pass the list to the XmlTreeNode constructors.
        /// </summary>
        private UniqueList<CAnchor> filteredNodes;
        private XmlNodeCM filterRefNode;

        public XmlTree() : this(false, false)
        {
            ShowChildrenWithoutIdentity = true;
            AllowDEL = true;
            AllowReloadImages = true;
            ProcessSelectNode = true;
            SelectNewNodes = true;
            AllowTreeSort = true;

        }

        /// <summary>
        /// Only document_ReferenceChanged reads this flag. Paste turns it off while AddNodeClone
        /// runs, so reference changes raised during cloning do not refresh node texts, and turns it
        /// back on in finally.
        /// </summary>
        private bool processEvents = true; //affects how messages from XmlDoc will be processed

        #region Delegates and Events.

        /// <summary>
        /// One instance owned by this control and passed to every XmlTreeNode constructor here. It
        /// carries the user name, user level, display flags and parent entry delimiter. UserLevel,
        /// ShowChildrenWithoutIdentity and NoLinesAndPlusSignStyle read and write its fields
        /// directly.
        /// </summary>
        private readonly TreeInfoHelper treeInfoHelper = new TreeInfoHelper();

        public delegate void OnNodeSelectedHandler(XmlNodeCM node, XmlSchemaElement schemaNode, bool refresh);
        public delegate void OnNodeCreatedHandler(XmlNodeCM node);
        public delegate void OnSortChangedHandler(TreeSortType sort);

        public event OnNodeSelectedHandler OnNodeSelected;
        public event OnNodeCreatedHandler OnNodeCreated;
        public event OnSortChangedHandler OnSortChanged;

        #endregion

        #region Properties

        /// <summary>
        /// When true, nodes added through Add or through a document insertion are scrolled into
        /// view, their parent is expanded, and they become the selected node.
        /// </summary>
        public bool SelectNewNodes { get; set; }

        /// <summary>
        /// The level is passed to every VisibleForUser check. Changing it does not rebuild the
        /// tree; it takes effect at the next FillIn or expansion.
        /// </summary>
        public int UserLevel
        {
            get { return treeInfoHelper.userLevel; }
            set { treeInfoHelper.userLevel = value; }
        }

        public ImageList ImageList32 { get; set; }
        public ImageList ImgList { get; set; }
        public List<string> ListOfImages { get; private set; }

        /// <summary>
        /// Setting a node builds the anchor filter with document.MakeFilteringByRefNode and setting
        /// null removes it. filterRefNode is cleared first and assigned only after the filter is
        /// built, so if the call fails it stays null. Errors are logged and shown to the user, not
        /// thrown.
        /// </summary>
        public XmlNodeCM FilterRefNode
        {
            get => filterRefNode;
            set
            {
                try
                {
                    filterRefNode = null;

                    if (value != null)
                    {
                        filteredNodes = new UniqueList<CAnchor>(document.MakeFilteringByRefNode(value));
                        filterRefNode = value;
                    }
                    else
                        filteredNodes = null;

                    // The tree is rebuilt at once only when a node is selected; otherwise the new
                    // filter is used at the next rebuild. The selected XML node is remembered and
                    // the tree is cleared while keeping the document, images and the new filter.
                    // The tree is then refilled for the current dictionary and the node is
                    // reselected if it still has a tree node after filtering. With ShowSchemaRoot
                    // the first child of the single root is expanded, otherwise the first top
                    // node.
                    if (SelectedNode != null)
                    {
                        XmlNodeCM selectedXmlNode = ((XmlTreeNode) SelectedNode).XML;
                        Clear(false, false, false);
                        FillIn(document, currentDictionaryName);
                        if (ShowSchemaRoot)
                            Nodes[0].FirstNode.Expand();
                        else
                            Nodes[0].Expand();
                        XmlTreeNode treeNode = FindTreeNode(selectedXmlNode);
                        if (treeNode != null)
                        {
                            treeNode.EnsureVisible();
                            SelectedNode = treeNode;
                        }

                    }
                }
                catch (System.Exception ex)
                {
                    Log.Write(ex);
                    MessagesGUI.DisplayError(ex);
                }
            }
        }

        public bool ShowChildrenWithoutIdentity
        {
            get { return treeInfoHelper.showChildrenWithoutIdentity; }
            set { treeInfoHelper.showChildrenWithoutIdentity = value; }
        }

        public bool AllowDEL { get; set; }

        /// <summary>
        /// True switches to the custom look: CustomDraw, lines, plus/minus signs and root lines are
        /// all turned off. Expansion is then marked through state images (OnAfterExpand,
        /// OnAfterCollapse) and toggled by clicks handled in WndProc. False restores the standard
        /// drawing.
        /// </summary>
        public bool NoLinesAndPlusSignStyle
        {
            get { return treeInfoHelper.noLinesAndPlusSignStyle; }
            set
            {
                treeInfoHelper.noLinesAndPlusSignStyle = value;

                CustomDraw = !treeInfoHelper.noLinesAndPlusSignStyle;
                ShowLines = !treeInfoHelper.noLinesAndPlusSignStyle;
                ShowPlusMinus = !treeInfoHelper.noLinesAndPlusSignStyle;
                ShowRootLines = !treeInfoHelper.noLinesAndPlusSignStyle;
                // The rebuild keeps the document, images and filter, and tries to return the
                // selection to the same XML node.
                if (SelectedNode != null)
                {
                    XmlNodeCM selectedXmlNode = ((XmlTreeNode)SelectedNode).XML;
                    Clear(false, false, false);
                    FillIn(document, currentDictionaryName);

                    XmlTreeNode treeNode = FindTreeNode(selectedXmlNode);
                    if (treeNode != null)
                    {
                        Nodes[0].Expand();
                        treeNode.EnsureVisible();
                        SelectedNode = treeNode;
                    }
                }
            }
        }

        /// <summary>
        /// Read by both FillIn overloads: when set, the document element becomes a single top node
        /// instead of its children becoming top nodes.
        /// </summary>
        public bool ShowSchemaRoot { get; set; }

        /// <summary>
        /// When set, Expand gives partial nodes under dictionaries, and sub-dictionary nodes,
        /// special selection handling before it builds their children.
        /// </summary>
        public bool PartialLoad { get; set; }

        public TreeSortType SortType { get; set; }

        /// <summary>
        /// Position of the child that CreateChildNodeImpl will create, counted among the schema
        /// children of the selected node's schema. It is -1 until FillInPopupMenu or
        /// CreateChildNode sets it.
        /// </summary>
        public int IndexOfCreatingElement { get; set; }

        /// <summary>
        /// When false, FillIn keeps the existing image lists when the document changes, and Clear
        /// leaves ListOfImages untouched.
        /// </summary>
        public bool AllowReloadImages { get; set; }

        /// <summary>
        /// When false, selection changes raise no OnNodeSelected and UpdateVisibleIfNodes does not
        /// restore the selection after a rebuild. OnDeleteCurrentNode turns it off while deleting.
        /// </summary>
        public bool ProcessSelectNode { get; set; }

        /// <summary>
        /// Controls whether FillInPopupMenu offers the sort submenu.
        /// </summary>
        public bool AllowTreeSort { get; set; }

        #endregion

        /// <summary>
        /// Passed as the last argument of every VisibleForUser call in this class.
        /// </summary>
        public const string TreeName = "tree";

        /// <summary>
        /// Sets the defaults: OldFirst sort, no creating index (-1), empty image lists, and a
        /// ListOfImages seeded with four built-in resource icons. partialLoad enables the
        /// partial-node handling in Expand. showSchemaRoot makes FillIn show the document element
        /// as one top node.
        /// </summary>
        public XmlTree(bool partialLoad, bool showSchemaRoot)
        {
            ControlHelper.SetDoubleBuffered(this, true);

            ShowChildrenWithoutIdentity = true;
            AllowDEL = true;

            ListOfImages = new List<String>(10);
            SortType = TreeSortType.OldFirst;
            IndexOfCreatingElement = -1;
            ImageList32 = new ImageList();
            ImgList = new ImageList();

            SelectNewNodes = true;
            PartialLoad = partialLoad;
            ShowSchemaRoot = showSchemaRoot;
            AllowReloadImages = true;
            ProcessSelectNode = true;
            AllowTreeSort = true;

            // Clear with clearImages reseeds ListOfImages with these same four entries, so both
            // lists must be kept identical.
            ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.папка.ico");
            ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.папка-ссылка.ico");
            ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.избранное.ico");
            ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.locked.ico");
        }

        /// <summary>
        /// Maps each displayed XML node to its tree node. AddTreeNodeHelper and ClearTreeNodeHelper
        /// keep it in step, Clear empties it together with Nodes, and document_NodePartialLoaded
        /// moves an entry to a new key. A tree node added or removed in any other way would not be
        /// found by FindTreeNode, and so the document event handlers would not find it either.
        /// </summary>
        private readonly Dictionary<XmlNodeCM, XmlTreeNode> xmlNodesToTreeNodes = new Dictionary<XmlNodeCM, XmlTreeNode>();

        /// <summary>
        /// Rebuilds the menu for the node under the mouse cursor, although several actions then
        /// work on SelectedNodes. The sort submenu appears even with no node under the cursor.
        /// Other items appear only when schema flags allow: expand, dictionary-reference change,
        /// duplicate and remove for Creatable elements, and create child for the first Creatable
        /// schema child. The method also sets anchorRef and IndexOfCreatingElement, which the menu
        /// handlers read later.
        /// </summary>
        public virtual void FillInPopupMenu(ContextMenuStrip popupMenu)
        {
            XmlTreeNode tnode = GetNodeAt(PointToClient(Cursor.Position)) as XmlTreeNode;

            popupMenu.Items.Clear();

            Size sz = new Size(16, 16);
            #region Sort
            // Each sort item is checked when it matches SortType, and all of them use OnTreeSort.
            // OnTreeSort tells them apart by their localized text, so the message keys used here
            // and there must stay the same.
            if (AllowTreeSort)
            {
                List<ToolStripMenuItem> sortItems = new List<ToolStripMenuItem>();

                ToolStripMenuItem sortItem = new ToolStripMenuItem(Xml.Messages.Get("TreeSortAscending"), null, OnTreeSort);
                sortItem.CheckOnClick = true;
                sortItem.Checked = (SortType == TreeSortType.Ascending);
                sortItems.Add(sortItem);

                sortItem = new ToolStripMenuItem(Xml.Messages.Get("TreeSortDescending"), null, OnTreeSort);
                sortItem.CheckOnClick = true;
                sortItem.Checked = (SortType == TreeSortType.Descending);
                sortItems.Add(sortItem);

                sortItem = new ToolStripMenuItem(Xml.Messages.Get("TreeSortNewFirst"), null, OnTreeSort);
                sortItem.CheckOnClick = true;
                sortItem.Checked = (SortType == TreeSortType.NewFirst);
                sortItems.Add(sortItem);

                sortItem = new ToolStripMenuItem(Xml.Messages.Get("TreeSortOldFirst"), null, OnTreeSort);
                sortItem.CheckOnClick = true;
                sortItem.Checked = (SortType == TreeSortType.OldFirst);
                sortItems.Add(sortItem);

                sortItem = new ToolStripMenuItem(Xml.Messages.Get("TreeSortModifiedNewFirst"), null, OnTreeSort);
                sortItem.CheckOnClick = true;
                sortItem.Checked = (SortType == TreeSortType.ModifiedNewFirst);
                sortItems.Add(sortItem);

                sortItem = new ToolStripMenuItem(Xml.Messages.Get("TreeSortModifiedOldFirst"), null, OnTreeSort);
                sortItem.CheckOnClick = true;
                sortItem.Checked = (SortType == TreeSortType.ModifiedOldFirst);
                sortItems.Add(sortItem);

                popupMenu.Items.Add(new ToolStripMenuItem(Xml.Messages.Get("TreeSort"),
                    ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.сортировка.ico", sz),
                    sortItems.ToArray()));

            }
            #endregion

            if (tnode != null)
            {
                XmlSchemaElement schemaElement = tnode.Schema;
                XmlSchemaElement schemaParent = XmlWithSchemaDocument.GetSchemaParent(schemaElement);
                // The AnchorRef value is stored in a field and not kept locally, because the
                // reference-change handlers run after this method has returned.
                anchorRef = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:AnchorRef");
                #region ExpandNodes
                // Expand is offered only for a node that has tree children, is not a dictionary,
                // and whose parent is not document.Xml. With one node selected the label includes
                // the node's UI name; with several it is the generic text.
                if (tnode.FirstNode != null && !XmlWithSchemaDocument.IsDictionary(tnode.XML) &&
                    tnode.XML.ParentNode != document.Xml)
                {
                    string str = SelectedNodes.Count == 1
                        ? Xml.Messages.Get("ExpandNodes") + " '" + document.GetNodeUINameInternal(tnode.XML, tnode.Schema, false, null) + "'"
                        : Xml.Messages.Get("ExpandNodes");
                    popupMenu.Items.Add(new ToolStripMenuItem(str,
                        ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.распахнуть.ico", sz),
                        OnExpandNodes));
                }
                #endregion

                // The reference-change item needs exactly one selected node, and neither the
                // parent's schema nor the parent XML node may be read-only. IsChangeableReference
                // returning 1 gives the single-reference handler and 2 gives the general one; any
                // other value adds no item.
                if (SelectedNodes.Count == 1 &&
                    !document.GetSchemaAttributeInternal(schemaParent, "Lanlara:ReadOnly", false) &&
                    !XmlWithSchemaDocument.IsNodeReadOnly(tnode.XML.ParentNode))
                {
                    int changable = XmlWithSchemaDocument.IsChangeableReference(schemaElement, ref anchorRef);
                    switch (changable)
                    {
                        case 1:
                            //one tag alternative
                            popupMenu.Items.Add(new ToolStripMenuItem(Xml.Messages.Get("DictionaryRef"),
                            ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.изменить ссылку на элемент.ico", sz),
                            OnDictionaryRefSingle));
                            break;

                        case 2:
                            popupMenu.Items.Add(new ToolStripMenuItem(Xml.Messages.Get("DictionaryRef"),
                            ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.изменить ссылку на элемент.ico", sz),
                            OnDictionaryRef));
                            break;
                    }
                }

                // The duplicate and remove items depend on the Creatable flag of the node under
                // the cursor; the remove item also requires that node, its parent schema and its
                // parent node not be read-only.
                if (document.GetSchemaAttributeInternal(schemaElement, "Lanlara:Creatable", false))
                {
                    #region DuplicateNode
                    if (SelectedNodes.Count == 1 &&
                        !document.GetSchemaAttributeInternal(schemaParent, "Lanlara:ReadOnly", false) &&
                        !XmlWithSchemaDocument.IsNodeReadOnly(tnode.XML.ParentNode))
                    {
                        popupMenu.Items.Add(new ToolStripMenuItem(Xml.Messages.Get("CopyNode") + " '" + SelectedNodes[0].Text + "'",
                            ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.копировать.ico", sz),
                            OnDuplicateCurrentNode));
                    }
                    #endregion

                    #region RemoveNode
                    // Before the remove item is offered, each selected node whose schema is not
                    // Creatable is deselected, so a removal acts only on creatable nodes. i is
                    // stepped back after each deselection because the loop relies on
                    // ToggleNode(..., false) dropping the node from SelectedNodes, which moves the
                    // next node into slot i.
                    for (int i = 0; i < SelectedNodes.Count; ++i)
                    {
                        XmlTreeNode curTNode = (XmlTreeNode)SelectedNodes[i];
                        if (!document.GetSchemaAttributeInternal(document.GetSchemaElement(curTNode.XML), "Lanlara:Creatable", false))
                        {
                            ToggleNode(SelectedNodes[i], false);
                            --i;
                        }
                    }
                    if (!XmlWithSchemaDocument.IsNodeReadOnly(tnode.XML) &&
                        !document.GetSchemaAttributeInternal(schemaParent, "Lanlara:ReadOnly", false) &&
                        !XmlWithSchemaDocument.IsNodeReadOnly(tnode.XML.ParentNode))
                    {
                        string str = SelectedNodes.Count == 1
                            ? Xml.Messages.Get("RemoveNode") + " '" + SelectedNodes[0].Text + "'"
                            : Xml.Messages.Get("RemoveNode");
                        popupMenu.Items.Add(new ToolStripMenuItem(str,
                            ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.удалить.ico", sz),
                            OnDeleteCurrentNode));
                    }
                    #endregion
                }

                #region CreateChildNode
                // IndexOfCreatingElement counts the schema children before the first Creatable
                // one. For example, children [Note, Item] with only Item creatable leave it at 1,
                // and one menu item is added for Item. If no child is creatable, the index ends
                // equal to the child count and no item appears.
                if (SelectedNodes.Count == 1)
                {
                    IndexOfCreatingElement = 0;
                    ICollection children = XmlWithSchemaDocument.GetSchemaChildren(schemaElement);
                    if (children != null &&
                        !document.GetSchemaAttributeInternal(schemaElement, "Lanlara:ReadOnly", false) &&
                        !XmlWithSchemaDocument.IsNodeReadOnly(tnode.XML)
                        )
                    {
                        foreach (XmlSchemaElement child in children)
                        {
                            if (document.GetSchemaAttributeInternal(child, "Lanlara:Creatable", false))
                            {
                                // The caption comes from an existing child element with the schema
                                // child's name if there is one, otherwise from the clicked node
                                // itself.
                                XmlNodeCM childNode = XmlWithSchemaDocument.GetNode(tnode.XML, child.Name);
                                childNode = childNode ?? tnode.XML;
                                popupMenu.Items.Add(new ToolStripMenuItem(Xml.Messages.Get("CreateChildNode") + " '" +
                                                                              XmlWithSchemaDocument.GetNodeUICaption(
                                                                                  childNode, child, false, null) +
                                                                              "'",
                                    ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.добавить элемент.ico", sz),
                                    OnCreateChildNode));
                                break;
                            }
                            ++IndexOfCreatingElement;
                        } // foreach child
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Rebuilds the top level of the tree for doc. With dictionaryName null, each schema child
        /// of the root that is a complex type and visible to the user adds the first matching
        /// visible element of the document root. With a name, only the dictionary element of that
        /// name is shown. The name is kept for later rebuilds (RefreshCurrentDictionary,
        /// FilterRefNode, NoLinesAndPlusSignStyle). The cursor and the update lock are restored in
        /// finally even if building fails.
        /// </summary>
        public void FillIn(XmlWithSchemaDocument doc, string dictionaryName)
        {
            Cursor.Current = Cursors.WaitCursor;
            BeginUpdate();
            try
            {
                // Handlers are removed from the previous document only when a different document
                // object arrives. The images are also rebuilt only then, and only when
                // AllowReloadImages is set.
                bool changeDocument = !ReferenceEquals(document, doc);
                if (changeDocument && document != null)
                {
                    document.NodeInserted -= document_NodeInserted;
                    document.NodeRemoved -= document_NodeRemoved;
                    document.NodeChanged -= document_NodeChanged;
                    document.ReferenceChanged -= document_ReferenceChanged;
                    document.NodePartialLoaded -= document_NodePartialLoaded;
                }

                document = null;
                currentDictionaryName = dictionaryName;

                //set document
                XmlSchemaElement schemaRoot = doc.SchemaRoot;
                XmlNodeCM root = doc.Xml.DocumentElement;
                document = doc;
                if (changeDocument && AllowReloadImages)
                {
                    doc.BuildImagesList(ListOfImages);
                    LoadImages();
                }
                ClearTreeNodeChildren(null);
                SetSort(SortType);

                // Detaching here, with document already set to doc, ensures that SubscribeEvents
                // at the end does not attach any handler twice. It also stops AfterSelect and
                // BeforeExpand from firing while top nodes are added, expanded and selected below.
                UnsubscribeEvents();

                // The delimiter is read from the schema flags on every fill. Nothing is shown
                // unless both the schema root and the document element are visible for the current
                // user name and level.
                treeInfoHelper.parentEntryDelimiter = XmlWithSchemaDocument.GetSchemaFlagsAttributeValue(doc.Schema, "ParentEntryDelimiter");
                if (XmlWithSchemaDocument.VisibleForUser(schemaRoot, treeInfoHelper.userName, UserLevel, TreeName) &&
                    XmlWithSchemaDocument.VisibleForUser(root, treeInfoHelper.userName, UserLevel, TreeName))
                {
                    if (ShowSchemaRoot)
                    {
                        XmlTreeNode item = new XmlTreeNode(document, root, schemaRoot, dictionaryName, filteredNodes, treeInfoHelper) ;
                        item.SetImage(ListOfImages, false);
                        AddTreeNode(item);
                        item.Expand();
                    }
                    else
                    {
                        ICollection children = XmlWithSchemaDocument.GetSchemaChildren(schemaRoot);
                        if (children != null)
                        {
                            foreach (XmlSchemaElement child in children)
                            {
                                if (XmlWithSchemaDocument.CheckSchemaComplexType(child) != null && root != null &&
                                    root.HasChildNodes &&
                                    XmlWithSchemaDocument.VisibleForUser(child, treeInfoHelper.userName, UserLevel, TreeName))
                                {
                                    bool childFound = false;
                                    XmlNodeCM rootsChild = root.FirstChild;
                                    int index = 0;
                                    while (rootsChild != null)
                                    {
                                        if (rootsChild.NodeType == XmlNodeType.Element &&
                                            rootsChild.Name.Equals(child.Name) &&
                                            XmlWithSchemaDocument.VisibleForUser(rootsChild, treeInfoHelper.userName, UserLevel, TreeName))
                                        {
                                            // With no dictionary name, the first element whose
                                            // name matches the schema child is taken. With a name,
                                            // the element must also be a dictionary with that
                                            // exact name.
                                            if (dictionaryName == null ||
                                                XmlWithSchemaDocument.IsDictionary(rootsChild) &&
                                                rootsChild.Name.Equals(dictionaryName))

                                            {
                                                // If the first matching element is a must-die node,
                                                // the search for this schema child ends, so no later
                                                // sibling with the same name is shown in its place.
                                                if (XmlWithSchemaDocument.IsMustDieNode(rootsChild))
                                                    break;
                                                if (dictionaryName == null)
                                                {
                                                    XmlTreeNode item = new XmlTreeNode(document, rootsChild, child, treeInfoHelper);
                                                    item.SetImage(ListOfImages, false);
                                                    // Only non-dictionary children of a dictionary root
                                                    // get a Tag here. Nodes without a Tag are ordered by
                                                    // NodeSorter's fallback, not by the chosen sort
                                                    // mode.
                                                    if (!XmlWithSchemaDocument.IsDictionary(rootsChild) &&
                                                        XmlWithSchemaDocument.IsDictionary(root))
                                                    {
                                                        item.Tag = new XmlTreeNode.XmlTreeNodeInfo
                                                        {
                                                            anchor = XmlWithSchemaDocument.GetRecordAnchor(rootsChild,
                                                                true),
                                                            index = index++,
                                                            isFavorite = XmlWithSchemaDocument.IsNodeFavorite(rootsChild)
                                                        };
                                                    }
                                                    AddTreeNode(item);
                                                }
                                                else
                                                {
                                                    XmlTreeNode item = new XmlTreeNode(document, rootsChild, child, 2,
                                                            filteredNodes, treeInfoHelper);
                                                    item.SetImage(ListOfImages, false);
                                                    item.Tag = new XmlTreeNode.XmlTreeNodeInfo
                                                    {
                                                        anchor = XmlWithSchemaDocument.GetRecordAnchor(rootsChild, true),
                                                        index = index++,
                                                        isFavorite = XmlWithSchemaDocument.IsNodeFavorite(rootsChild)
                                                    };

                                                    AddTreeNode(item);
                                                }
                                                childFound = true;
                                                break;
                                            }
                                        }
                                        rootsChild = rootsChild.NextSibling;
                                    }
                                    // With a dictionary name, the first schema child that produces
                                    // a node ends the outer loop, so at most one top node is
                                    // shown.
                                    if (dictionaryName != null)
                                        if (childFound)
                                            break;
                                }
                            } // foreach(XmlSchemaElement chil...
                            // The first top node is selected while the handlers are still
                            // detached, so the fill itself does not raise OnNodeSelected.
                            if (Nodes.Count > 0)
                            {
                                SelectedNode = Nodes[0];
                            }
                        }
                    }
                }

                // Tooltips are set on the top nodes after building. The single-argument overload
                // does not do this.
                foreach (XmlTreeNode node in Nodes)
                {
                    node.SetTooltip(false);
                }

                SubscribeEvents();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                EndUpdate();
            }
           
            Log.Write(GetType().Name, "FillIn() End", Log.LogLevel.Debug);
        }

        /// <summary>
        /// Shows only the dictionary elements of the document root, with no anchor filter, and
        /// leaves the remembered dictionary name unchanged. Each visible complex schema child adds
        /// its first visible dictionary element, which gets a Tag for sorting. With ShowSchemaRoot,
        /// the document element becomes the single top node with a Tag index of 0. Handlers are
        /// detached and reattached as in the two-argument overload.
        /// </summary>
        public void FillIn(XmlWithSchemaDocument doc)
        {
            Cursor.Current = Cursors.WaitCursor;
            BeginUpdate();
            try
            {
                bool changeDocument = !ReferenceEquals(document, doc);
                if (changeDocument && document != null)
                {
                    document.NodeInserted -= document_NodeInserted;
                    document.NodeRemoved -= document_NodeRemoved;
                    document.NodeChanged -= document_NodeChanged;
                    document.ReferenceChanged -= document_ReferenceChanged;
                    document.NodePartialLoaded -= document_NodePartialLoaded;
                }

                document = null;

                //set document
                XmlSchemaElement schemaRoot = doc.SchemaRoot;
                XmlNodeCM root = doc.Xml.DocumentElement;
                document = doc;
                if (changeDocument && AllowReloadImages)
                {
                    doc.BuildImagesList(ListOfImages);
                    LoadImages();
                }
                ClearTreeNodeChildren(null);
                SetSort(SortType);

                UnsubscribeEvents();

                treeInfoHelper.parentEntryDelimiter = XmlWithSchemaDocument.GetSchemaFlagsAttributeValue(doc.Schema, "ParentEntryDelimiter");
                if (XmlWithSchemaDocument.VisibleForUser(schemaRoot, treeInfoHelper.userName, UserLevel, TreeName) &&
                    XmlWithSchemaDocument.VisibleForUser(root, treeInfoHelper.userName, UserLevel, TreeName))
                {
                    if (ShowSchemaRoot)
                    {
                        XmlTreeNode item = new XmlTreeNode(document, root, schemaRoot, 2, null, treeInfoHelper);
                        item.SetImage(ListOfImages, false);
                        item.Tag = new XmlTreeNode.XmlTreeNodeInfo
                        {
                            anchor = XmlWithSchemaDocument.GetRecordAnchor(item.XML, true),
                            index = 0,
                            isFavorite = XmlWithSchemaDocument.IsNodeFavorite(item.XML)
                        };
                        AddTreeNode(item);
                        item.Expand();
                    }
                    else
                    {
                        ICollection children = XmlWithSchemaDocument.GetSchemaChildren(schemaRoot);
                        if (children != null)
                        {
                            foreach (XmlSchemaElement child in children)
                            {
                                if (XmlWithSchemaDocument.CheckSchemaComplexType(child) != null && root != null &&
                                    root.HasChildNodes &&
                                    XmlWithSchemaDocument.VisibleForUser(child, treeInfoHelper.userName, UserLevel, TreeName))
                                {
                                    XmlNodeCM rootsChild = root.FirstChild;
                                    int index = 0;
                                    while (rootsChild != null)
                                    {
                                        if (rootsChild.NodeType == XmlNodeType.Element &&
                                            rootsChild.Name.Equals(child.Name) &&
                                            XmlWithSchemaDocument.VisibleForUser(rootsChild, treeInfoHelper.userName, UserLevel, TreeName) &&
                                            XmlWithSchemaDocument.IsDictionary(rootsChild))
                                        {
                                            // A must-die dictionary ends the scan for this schema
                                            // child, and nothing is added for it.
                                            if (XmlWithSchemaDocument.IsMustDieNode(rootsChild))
                                                break;
                                            XmlTreeNode item = new XmlTreeNode(document, rootsChild, child, 2, 
                                                                               null, treeInfoHelper);
                                            item.SetImage(ListOfImages, false);
                                            item.Tag = new XmlTreeNode.XmlTreeNodeInfo
                                            {
                                                anchor = XmlWithSchemaDocument.GetRecordAnchor(rootsChild,
                                                    true),
                                                index = index++,
                                                isFavorite = XmlWithSchemaDocument.IsNodeFavorite(rootsChild)
                                            };

                                            AddTreeNode(item);

                                            //dictionary is found
                                            break;
                                        }
                                        rootsChild = rootsChild.NextSibling;
                                    }
                                }
                            } // foreach(XmlSchemaElement chil...
                            if (Nodes.Count > 0)
                            {
                                SelectedNode = Nodes[0];
                            }
                        }
                    }
                }

                SubscribeEvents();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
                EndUpdate();
            }

            Log.Write(GetType().Name, "FillIn() End", Log.LogLevel.Debug);
        }

        public void Clear()
        {
            Clear(true, true, true);
        }

        /// <summary>
        /// Empties the tree and the XML-to-tree map and leaves all handlers detached; a caller that
        /// rebuilds must then call FillIn, which reattaches them. clearDoc also drops the document
        /// and lets each top node clear itself. clearFilterNodes drops the reference filter.
        /// clearImages, when AllowReloadImages is set, restores the four built-in image entries.
        /// The clipboard node is cleared in every case.
        /// </summary>
        public void Clear(bool clearDoc, bool clearImages, bool clearFilterNodes)
        {
            BeginUpdate();
            try
            {
                SelectedNode = null;
                ClearSelectedNodes();
                UnsubscribeEvents();
                if (clearDoc)
                {
                    document = null;
                    foreach (XmlTreeNode nd in Nodes)
                        nd.Clear();
                }
                Nodes.Clear();
                xmlNodesToTreeNodes.Clear();

                if (clearFilterNodes)
                {
                    filteredNodes = null;
                    filterRefNode = null;
                }
                nodeToCopy = null;
                if (clearImages && AllowReloadImages)
                {
                    ListOfImages.Clear();
                    ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.папка.ico");
                    ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.папка-ссылка.ico");
                    ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.избранное.ico");
                    ListOfImages.Add("res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.locked.ico");
                }
            }
            finally
            {
                EndUpdate();
            }
            Log.Write(GetType().Name, "Clear() end", Log.LogLevel.Debug);
        }

        /// <summary>
        /// Turns each ListOfImages entry into a 16 pixel image in ImgList and a 32 pixel image in
        /// ImageList32, then installs ImgList as the tree's ImageList and builds the state images
        /// used by the custom expand style. An entry that produces no image gets blank bitmaps in
        /// both lists, which keeps later entries at the same positions as in ListOfImages.
        /// Assemblies loaded through resourceLoader are unloaded in finally. A failure outside the
        /// per-entry add is logged and rethrown.
        /// </summary>
        private void LoadImages()
        {
            AssemblyResourceLoader resourceLoader = new AssemblyResourceLoader(false);
            try
            {
                ImgList.Images.Clear();
                ImgList.ImageSize = new Size(16,16);

                ImageList32.Images.Clear();
                ImageList32.ImageSize = new Size(32, 32);

                Image shortcutOverlay = ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.shortcut.ico", new Size(16, 16));
                foreach (string imageSrc in ListOfImages)
                {
                    // imageSrc examples:
                    // res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.imageName (to find manually)
                    // res#Valritro.ResourceLibrary.dll#Lanlara.ResourceLibrary.Icons.imageName#anchorref (to find manually with overlay)
                    // file#icon.ico (to load from a file)
                    // anchorref
                    string[] splitted = imageSrc.Split('#');

                    Image imgBmp = null;
                    Image imgBmp32 = null;
                    // Entries are split on '#'. The first part selects the source ('res' or
                    // 'file'), the second names the assembly or file, and later parts hold the
                    // resource name and an optional 'anchorref' marker. For example,
                    // res#Lib.dll#Icons.a.ico#anchorref splits into four parts and gets the
                    // shortcut overlay.
                    if (string.CompareOrdinal(splitted[0], "res") == 0)
                    {
                        // Load resource image.
                        if (string.Compare(splitted[1], "xmltree", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // The assembly name xmltree (in any case) reads the resource from the
                            // calling assembly, with XMLTree in the resource name rewritten to
                            // XmlTree. These images get no overlay and no separate 32 pixel
                            // version.
                            Assembly assembly = Assembly.GetCallingAssembly();
                            Stream iconStream = assembly.GetManifestResourceStream(splitted[2].Replace("XMLTree", "XmlTree"));
                            if (iconStream != null)
                                imgBmp = Image.FromStream(iconStream);
                        } 
                        else
                        {
                            // The overlay is applied only when a fourth part exists and equals
                            // 'anchorref' in any case.
                            bool needOverlay = splitted.Length > 3 && string.Compare(splitted[3], "anchorref", StringComparison.OrdinalIgnoreCase) == 0;
                            Stream iconStream;
                            // An assembly already held by resourceLoader is read from that cache
                            // and the hit is logged. Otherwise
                            // XmlWithSchemaDocument.LoadAssemblyResource locates it using the
                            // schema path and the database connection.
                            if (resourceLoader.IsAssemblyLoaded(splitted[1]))
                            {
                                iconStream = resourceLoader.LoadAssemblyResource(splitted[1], null, splitted[2]);
                                Log.Write(String.Format(Xml.Messages.Get("LoadedFromCachedAssembly"), imageSrc, splitted[1]), Log.LogLevel.Debug);
                            } else
                                iconStream = XmlWithSchemaDocument.LoadAssemblyResource(splitted[1], splitted[2],document.SchemaPath, document.DBConnection, resourceLoader);

                            if (iconStream != null)
                            {
                                string ext = Path.GetExtension(splitted[2]);
                                // An .ico resource is read twice from the same stream, at 16 and
                                // at 32 pixels, and the stream is rewound before each later read.
                                // When ExtractOneIcon returns no icon for a size, the Icon
                                // constructor with that size is used instead. Other formats are
                                // read once with Image.FromStream.
                                if (!String.IsNullOrEmpty(ext) && ext.ToLower() == ".ico")
                                {
                                    Icon icon = ResourceLibrary.ResourceLibrary.ExtractOneIcon(iconStream, ImgList.ImageSize);
                                    if (icon != null)
                                    {
                                        imgBmp = icon.ToBitmap();
                                        icon.Dispose();
                                    }
                                    else
                                    {
                                        iconStream.Position = 0;
                                        using (Icon icn = new Icon(iconStream, ImgList.ImageSize))
                                        {
                                            imgBmp = icn.ToBitmap();
                                        }
                                    }

                                    if (needOverlay)
                                        imgBmp = Xml.Util.GetOverlayImage(imgBmp, shortcutOverlay);

                                    iconStream.Position = 0;
                                    icon = ResourceLibrary.ResourceLibrary.ExtractOneIcon(iconStream, ImageList32.ImageSize);
                                    if (icon != null)
                                    {
                                        imgBmp32 = icon.ToBitmap();
                                        icon.Dispose();
                                    }
                                    else
                                    {
                                        iconStream.Position = 0;
                                        using (Icon icn = new Icon(iconStream, ImageList32.ImageSize))
                                        {
                                            imgBmp32 = icn.ToBitmap();
                                        }
                                    }

                                    if (needOverlay)
                                        imgBmp32 = Xml.Util.GetOverlayImage(imgBmp32, shortcutOverlay);
                                }
                                else
                                    imgBmp = Image.FromStream(iconStream);
                                // The stream is closed once both sizes have been read from it.
                                iconStream.Close();
                            }
                            else
                                Log.Write("%FileNotLoaded_Found%" + splitted[2]);
                        }
                    }
                    else if (string.CompareOrdinal(splitted[0], "file") == 0)
                    {
                        // Load image from file.
                        string ext = Path.GetExtension(splitted[1]);
                        // File paths are resolved against the directory of the schema. For an
                        // .ico, both sizes are read, and a third part 'anchorref' rebuilds both
                        // with the shortcut overlay. Other image files are loaded once at their
                        // own size.
                        if (!String.IsNullOrEmpty(ext) && ext.ToLower() == ".ico")
                        {
                            //icon in ImgList must has 16x16 size
                            imgBmp =
                                new Icon(Xml.Util.CreatePath(Path.GetDirectoryName(document.SchemaPath), splitted[1]),
                                    new Size(16, 16)).ToBitmap();

                            imgBmp32 =
                                new Icon(Xml.Util.CreatePath(Path.GetDirectoryName(document.SchemaPath), splitted[1]),
                                    new Size(32, 32)).ToBitmap();

                            if (splitted.Length > 2 && string.Compare(splitted[2], "anchorref", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                imgBmp = Xml.Util.GetOverlayImage(new Icon(Xml.Util.CreatePath(Path.GetDirectoryName(document.SchemaPath), splitted[1]),
                                    new Size(16, 16)), shortcutOverlay);

                                imgBmp32 = Xml.Util.GetOverlayImage(new Icon(Xml.Util.CreatePath(Path.GetDirectoryName(document.SchemaPath), splitted[1]),
                                    new Size(32, 32)), shortcutOverlay);
                            }
                        } else
                            imgBmp = Image.FromFile(Xml.Util.CreatePath(Path.GetDirectoryName(document.SchemaPath), splitted[1]));
                    }
                    else
                    {
                        // An unknown prefix is only logged; that entry gets a blank image below.
                        string str = String.Format(Xml.Messages.Get("InvalidImagePath"), imageSrc, splitted.Length > 1 ? splitted[1] : "");
                        Log.Write(str);
                    }

                    try
                    {
                        // A 16 pixel image without a 32 pixel version is added to both lists; the
                        // ImageList scales it to its ImageSize. An exception while adding is
                        // logged and that entry's add is abandoned.
                        if (imgBmp != null)
                            ImgList.Images.Add(imgBmp);

                        if (imgBmp32 != null)
                            ImageList32.Images.Add(imgBmp32);
                        else if (imgBmp != null)
                            ImageList32.Images.Add(imgBmp);
                        else
                        {
                            string str = String.Format(Xml.Messages.Get("InvalidImagePath"), imageSrc, splitted.Length > 1 ? splitted[1] : "");
                            Log.Write(str);
                            ImgList.Images.Add(new Bitmap(16, 16));
                            ImageList32.Images.Add(new Bitmap(32, 32));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Log.Write(ex);
                    }
                }

                // ImageList is replaced only after every entry has been processed, so the tree
                // switches to the new images in one step.
                ImageList = ImgList;
                Log.Write("Number of images: " + ImageList.Images.Count, Log.LogLevel.Debug);

                // State images 0 and 1 are the collapsed and expanded marks that OnAfterCollapse
                // and OnAfterExpand assign. Index 2 is loaded from NotExpandable.ico.
                StateImageList = new ImageList();
                StateImageList.Images.Add(ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.NotExpanded1.ico", new Size(16, 16)));
                StateImageList.Images.Add(ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.Expanded1.ico", new Size(16, 16)));
                StateImageList.Images.Add(ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.NotExpandable.ico", new Size(16, 16)));
            }
            catch (System.Exception e)
            {
                Log.Write(e);
                throw;
            }
            finally
            {
                resourceLoader.Unload();
            }
        }
       
        //This is O(1) method, like a hash
        public XmlTreeNode FindTreeNode(XmlNodeCM node)
        {
            // Returns null for null and for any XML node that has no tree node at present, for
            // example one inside a collapsed branch whose children were cleared, or one that was
            // never added because of visibility or filtering.
            if (node == null) 
                return null;

            xmlNodesToTreeNodes.TryGetValue(node, out var tn);

            return tn;
        }

        /// <summary>
        /// Walks a backslash-separated path of node texts from the top level. For example,
        /// Dict\Record matches a top node with text Dict, expands it and looks for Record among its
        /// children. At each level only the first node with the given text is followed.
        /// </summary>
        public TreeNode FindTreeNode(string nodePath)
        {
            if (String.IsNullOrEmpty(nodePath))
                return null;

            TreeNode result = null;

            String[] tokens = nodePath.Split('\\');
            TreeNodeCollection nds = Nodes;

            for (int i=0;i<tokens.Length; i++)
            {
                result = null;
                foreach (TreeNode nd in nds)
                {
                    if (nd.Text == tokens[i])
                    {
                        // Expanding the match builds its children through BeforeExpand, so the
                        // next token can be matched against them.
                        nd.Expand();
                        nds = nd.Nodes;
                        result = nd;
                        break;
                    }
                }
                // A token with no match ends the walk with null.
                if (result == null)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Assumes the selected node is an XmlTreeNode. It only records the node; nothing is
        /// checked until Paste.
        /// </summary>
        public void CopySelectedNode()
        {
            nodeToCopy = ((XmlTreeNode) SelectedNode).XML;
            CopyMode = true;
        }

        /// <summary>
        /// A cut is refused at once when the document does not allow removing the node: the reason
        /// is shown and the clipboard is cleared, because pasting a cut moves the node.
        /// </summary>
        public void CutSelectedNode()
        {
            string message = null;
            nodeToCopy = ((XmlTreeNode) SelectedNode).XML;
            CopyMode = false;
            if (!document.CanRemoveItem(nodeToCopy, ref message, false))
            {
                MessagesGUI.DisplayImpossible(Xml.Messages.Get(message));
                nodeToCopy = null;
            }
        }

        /// <summary>
        /// Pastes into the selected node, or into its parent if the selected node does not accept
        /// the item; with a sibling record selected, for example, the item goes into the sibling's
        /// parent. A cut is checked for removal again because the document may have changed since
        /// the cut. Elements with a Lanlara:Identity attribute first ask for identity values in
        /// IdentityValueDialog; cancelling the dialog changes nothing in the document.
        /// </summary>
        public void Paste()
        {
            if (nodeToCopy == null)
                return;

            XmlNodeCM destination = ((XmlTreeNode) SelectedNode).XML;
            string message = null;

            if (!CopyMode)
            {
                string removeMessage = null;
                if (!document.CanRemoveItem(nodeToCopy, ref removeMessage, false))
                {
                    MessagesGUI.DisplayImpossible(Xml.Messages.Get(removeMessage));
                    return;
                }
            }

            if (!document.CanInsertItem(destination, nodeToCopy, ref message))
            {
                destination = destination.ParentNode;

                if (!document.CanInsertItem(destination, nodeToCopy, ref message))
                {
                    MessagesGUI.DisplayImpossible(Xml.Messages.Get(message));
                    return;
                }
            }

            XmlSchemaElement clonedNodeSchema = document.GetSchemaElement(nodeToCopy);

            // A null result means no identity is needed, and the plain AddNodeClone or MoveNode
            // overloads below are used.
            string needIdentity = document.GetSchemaAttributeInternal(clonedNodeSchema, "Lanlara:Identity");
            if (needIdentity != null)
            {
                IdentityValueDialog dialog = new IdentityValueDialog
                    (Xml.Messages.Get(CopyMode ? "DialogCopying" : "DialogMoving"), destination, clonedNodeSchema, document, CopyMode, true);

                if (dialog.ShowDialog(Parent) == DialogResult.OK)
                {
                    if (CopyMode)
                    {
                        List<XmlNodeCM> addedNodes = null;
                        try
                        {
                            BeginUpdate();
                            // For a cloned copy, updates are suspended and processEvents is off.
                            // Afterwards the first added node is selected if the tree shows it,
                            // and the selection is scrolled into view.
                            processEvents = false;
                            addedNodes = document.AddNodeClone(destination, nodeToCopy, needIdentity, dialog.Identity, true);
                        }
                        finally
                        {
                            processEvents = true;
                            EndUpdate();
                            if (addedNodes != null && addedNodes.Count > 0)
                            {
                                SelectedNode = FindTreeNode(addedNodes[0]);
                            }
                            if (SelectedNode != null)
                            {
                                SelectedNode.EnsureVisible();
                            }
                        }
                    }
                    else
                        document.MoveNode(destination, nodeToCopy, needIdentity, dialog.Identity[0]);
                }
            }
            else
            {
                if (CopyMode)
                    document.AddNodeClone(destination, nodeToCopy);
                else
                    document.MoveNode(destination, nodeToCopy);
            }

            // A cut is used up by one paste, while a copied node stays recorded so it can be
            // pasted again.
            if (!CopyMode)
                nodeToCopy = null;
        }

        /// <summary>
        /// Finds the first Creatable schema child of the selected node and leaves its position in
        /// IndexOfCreatingElement for CreateChildNodeImpl. Returns null without creating anything
        /// when the schema has no children or none of them is Creatable.
        /// </summary>
        public XmlNodeCM CreateChildNode()
        {
            XmlSchemaElement schemaElement = ((XmlTreeNode) SelectedNode).Schema;
            ICollection children = XmlWithSchemaDocument.GetSchemaChildren(schemaElement);
            IndexOfCreatingElement = 0;
            if (children == null)
                return null;
            foreach (XmlSchemaElement e in children)
            {
                if (document.GetSchemaAttributeInternal(e, "Lanlara:Creatable", false))
                    return CreateChildNodeImpl();

                ++IndexOfCreatingElement;
            }

            return null;
        }

        /// <summary>
        /// Creates the child given by IndexOfCreatingElement under the selected node, so the index
        /// must have been set for this same selection by CreateChildNode or FillInPopupMenu. A
        /// refusal from CanInsertItem, or any exception, is shown to the user and null is returned.
        /// </summary>
        protected XmlNodeCM CreateChildNodeImpl()
        {
            XmlTreeNode treeNode = (XmlTreeNode) SelectedNode;
            XmlNodeCM parent = treeNode.XML;
            XmlSchemaElement schemaOfCreatingElement = treeNode.Schema;

            XmlSchemaElement creatingSchemaElement = (XmlSchemaElement)XmlWithSchemaDocument.GetSchemaChildren(schemaOfCreatingElement)[IndexOfCreatingElement];

            try
            {
                string message = null;
                if (document.CanInsertItem(parent, creatingSchemaElement, ref message))
                {
                    return CreateChildNodeHelper(parent, creatingSchemaElement);
                }
                else
                {
                    MessagesGUI.DisplayImpossible(Xml.Messages.Get(message));
                    return null;
                }
            }
            catch (Exception ex)
            {
                MessagesGUI.DisplayImpossible(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// With a Lanlara:Identity attribute, the identity dialog runs first and its first value,
        /// or an empty string, goes to CreateSubNodeByDefault; cancelling creates nothing and
        /// returns null. Without an identity the node is created at once. If the child's schema has
        /// an AnchorRef, the single-reference dialog then opens, and cancelling it removes the new
        /// node again.
        /// </summary>
        protected XmlNodeCM CreateChildNodeHelper(XmlNodeCM parent, XmlSchemaElement schemaOfCreatingChild)
        {
            XmlNodeCM child = null;
            string needIdentity = document.GetSchemaAttributeInternal(schemaOfCreatingChild, "Lanlara:Identity");
            if (!String.IsNullOrEmpty(needIdentity))
            {
                IdentityValueDialog dialog = new IdentityValueDialog
                    (Xml.Messages.Get("DialogCreating"), parent, schemaOfCreatingChild, document,
                    false, false);

                if (dialog.ShowDialog(Parent) == DialogResult.OK)
                {
                    child = document.CreateSubNodeByDefault(parent, schemaOfCreatingChild,
                                                            needIdentity, dialog.Identity.Length > 0 ? dialog.Identity[0] : "");
                }
            }
            else
            {
                // The previously selected tree node is kept so it can be selected again in both
                // outcomes of the reference dialog.
                XmlTreeNode selected = (XmlTreeNode) SelectedNode;
                child = document.CreateSubNodeByDefault(parent, schemaOfCreatingChild);
                string anchorRef = document.GetSchemaAttributeInternal(schemaOfCreatingChild, "Lanlara:AnchorRef");
                if (!String.IsNullOrEmpty(anchorRef))
                {
                    DictionaryRefSingle refDialog = new DictionaryRefSingle(document, anchorRef, child);
                    if (refDialog.ShowDialog(Parent) != DialogResult.OK)
                    {
                        document.RemoveNode(child);
                        SelectedNode = selected;
                    } else
                        SelectedNode = selected;
                }
            }

            return child;
        }

        /// <summary>
        /// Asks each top node whether it shows the changed node; the search stops at the first top
        /// node that reports it.
        /// </summary>
        private void UpdateTreeNodeText(XmlNodeCM node)
        {
            foreach (XmlTreeNode nd in Nodes)
            {
                if (nd.OnItemChanged(node))
                    break;
            }
        }

        /// <summary>
        /// When a value changes, the node whose children may depend on a VisibleIf rule is taken
        /// from the grandparent's tree node if that is displayed, otherwise from the parent's. If
        /// CheckNodeInVisibleIf reports the change as relevant, that node's children are rebuilt.
        /// The selection, its expanded state, the top visible node and the expanded nodes below the
        /// selection are saved first and restored afterwards, because the rebuild creates new tree
        /// nodes for the same XML nodes.
        /// </summary>
        private void UpdateVisibleIfNodes(XmlNodeCM node)
        {
            XmlTreeNode dad = node.ParentNode != null
                ? FindTreeNode(node.ParentNode.ParentNode)
                : null;
            XmlTreeNode treeNode = dad ?? FindTreeNode(node.ParentNode);
            bool visible = (treeNode != null && document.CheckNodeInVisibleIf(treeNode.Schema, node));

            if (visible)
            {
                BeginUpdate();
                try
                {
                    XmlNodeCM selectedXmlNode = null;
                    bool selectedXmlNodeExpanded = false;
                    XmlNodeCM topVisibleXmlNode = null;
                    HashSet<XmlNodeCM> expandStatus = new HashSet<XmlNodeCM>();

                    if (SelectedNode != null)
                    {
                        selectedXmlNode = ((XmlTreeNode) SelectedNode).XML;
                        selectedXmlNodeExpanded = SelectedNode.IsExpanded;
                        topVisibleXmlNode = ((XmlTreeNode) TopNode).XML;
                        SaveExpandStatus((XmlTreeNode) SelectedNode, expandStatus);
                    }

                    // Without a grandparent tree node, the parent may be a top node, so it is
                    // rebuilt with forceRecreateRoot. It is rebuilt when it is expanded or has no
                    // children yet, whereas a grandparent is rebuilt only when it is expanded.
                    if (dad == null)
                    {
                        dad = FindTreeNode(node.ParentNode);
                        if (dad != null)
                        {
                            if ((dad.IsExpanded || dad.FirstNode == null))
                            {
                                CollapseNode(dad);
                                Expand(dad, true); /*For SchemaRoot*/
                            }
                        }
                    }
                    else
                    {
                        if (dad.IsExpanded)
                        {
                            CollapseNode(dad);
                            Expand(dad, false);                            
                        }
                    }

                    // The old selection is looked up again by its XML node because its tree node
                    // was replaced. Its parent is expanded if needed so the node can be shown, and
                    // the saved expansion is reapplied below it.
                    if (selectedXmlNode != null  && ProcessSelectNode)
                    {
                        XmlTreeNode selected = FindTreeNode(selectedXmlNode);
                        if (selected != null)
                        {
                            if (selectedXmlNodeExpanded && !ReferenceEquals(selected, dad))
                            {
                                selected.Expand();
                            }
                            if (selected.Parent != null )
                            {
                                if (!selected.Parent.IsExpanded)
                                {
                                    selected.Parent.Expand();
                                    selected = FindTreeNode(selectedXmlNode);
                                    selected.EnsureVisible();
                                }
                            }

                            SelectedNode = selected;
                        }

                        TreeNode topVisible = FindTreeNode(topVisibleXmlNode);
                        if (topVisible != null)
                        {
                            TopNode = topVisible;
                        }

                        RestoreExpandStatus((XmlTreeNode) SelectedNode, expandStatus);
                    }
                }
                finally
                {
                    EndUpdate();
                }
            }
        }

        /// <summary>
        /// The first call only records the name. A later, different name rebuilds the tree for the
        /// given dictionary with the filter cleared, because visibility checks depend on the user
        /// name. Passing the same name changes nothing.
        /// </summary>
        public void SetUserName(string name, string dictionaryName)
        {
            if (treeInfoHelper.userName != null)
            {
                if (!treeInfoHelper.userName.Equals(name))
                {
                    treeInfoHelper.userName = name;
                    if (document != null)
                    {
                        Clear(false,false,true);
                        FillIn(document, dictionaryName);
                    }
                }
            }
            else
                treeInfoHelper.userName = name;
        }

        /// <summary>
        /// Deselects each selected node j after node i for which IsParentOf(node j, node i) holds,
        /// so each pair is tested only in that one direction.
        /// </summary>
        protected void RemoveSelectedChilds()
        {
            for (int i = 0; i < SelectedNodes.Count; i++)
            {
                XmlTreeNode parentNode = (XmlTreeNode) SelectedNodes[i];
                for (int j = i + 1; j < SelectedNodes.Count; j++)
                {
                    if (XmlWithSchemaDocument.IsParentOf(((XmlTreeNode) SelectedNodes[j]).XML, parentNode.XML))
                    {
                        ToggleNode(SelectedNodes[j], false);
                        // j is stepped back because the loop relies on deselection shortening
                        // SelectedNodes, which moves the next node into slot j.
                        j--;
                    }
                }
            }
        }

        // Method doesn't expand root node of the document.
        // forceRecreateRoot - expand childs for the root node. Use for SchemaRoot.
        protected void Expand(XmlTreeNode treenode, bool forceRecreateRoot)
        {
            // Rebuilds the children of treenode from its XML node. While handlers are attached,
            // BeforeExpand calls this with forceRecreateRoot false for every expansion, so a node
            // always opens with freshly built children. Top nodes (no tree parent) are skipped
            // unless forceRecreateRoot is set. Nothing happens for a node with no XML children or
            // one not registered in xmlNodesToTreeNodes.
            var changeSelectedNode = false;
            if (treenode == null || treenode.XML == null || !treenode.XML.HasChildNodes)
            {
                return;
            }

            if (treenode.Parent != null)
            {
                XmlNodeCM parent = ((XmlTreeNode)treenode.Parent).XML;
                // In PartialLoad mode, a partial node under a dictionary, or one that is a
                // sub-dictionary node, is selected first. If the selection afterwards sits on a
                // different tree node, the method continues with that node and expands it at the
                // end.
                if (PartialLoad && XmlWithSchemaDocument.IsPartialNode(treenode.XML))
                {
                    if (XmlWithSchemaDocument.IsDictionary(parent) ||
                        XmlWithSchemaDocument.IsSubDictionaryNode(
                            treenode.XML,
                            document.GetSchemaElement(treenode.XML)))
                    {
                        SelectedNode = treenode;
                        changeSelectedNode = !ReferenceEquals(SelectedNode, treenode);
                        treenode = (XmlTreeNode)SelectedNode;
                    }
                }
            }

            if (!forceRecreateRoot && treenode.Parent == null )
            {
                return;
            }

            XmlTreeNode root = FindTreeNode(treenode.XML);
            if (root == null || !treenode.XML.HasChildNodes)
                return;
            BeginUpdate();
            try
            {
                ClearTreeNodeChildren(treenode);

                XmlNodeCM child = treenode.XML.FirstChild;
                int index = 0;
                while (child != null)
                {
                    XmlSchemaElement childSchema = document.GetSchemaElement(child);
                    // A child is skipped when its schema is not a complex type, when it or its
                    // schema is hidden for the user, when the parent's schema sets
                    // Lanlara:Expandable to false (the default is true), or when its
                    // Lanlara:VisibleIf condition fails.
                    if (XmlWithSchemaDocument.CheckSchemaComplexType(childSchema) == null ||
                        !XmlWithSchemaDocument.VisibleForUser(childSchema, treeInfoHelper.userName, UserLevel, TreeName) ||
                        !XmlWithSchemaDocument.VisibleForUser(child, treeInfoHelper.userName, UserLevel, TreeName) ||
                        !document.GetSchemaAttributeInternal(
                            document.GetSchemaElement(treenode.XML), "Lanlara:Expandable", true) ||
                        !document.CheckVisibleIf(child,
                            document.GetSchemaAttributeInternal(childSchema, "Lanlara:VisibleIf")))
                    {
                        child = child.NextSibling;
                        continue;
                    }

                    // Children of a dictionary must also pass the reference filter, and each gets
                    // a Tag with its anchor, a running index and the favourite flag for sorting.
                    // Children of other nodes get no Tag. Each added child is reported through
                    // OnItemAdded on the parent's registered tree node.
                    if (XmlWithSchemaDocument.IsDictionary(treenode.XML))
                    {
                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchor(child, true);
                        if (filteredNodes == null || filteredNodes.Contains(anchor))
                        {
                            XmlTreeNode node = new XmlTreeNode(document, child, childSchema, 1, null, treeInfoHelper);
                            node.SetImage(ListOfImages, false);
                            node.Tag = new XmlTreeNode.XmlTreeNodeInfo
                            {
                                anchor = XmlWithSchemaDocument.GetRecordAnchor(child, true),
                                index = index++,
                                isFavorite = XmlWithSchemaDocument.IsNodeFavorite(child)
                            };
                            AddTreeNode(treenode, node);
                            root.OnItemAdded(child);
                        }
                    }
                    else
                    {
                        XmlTreeNode node = new XmlTreeNode(document, child, childSchema, 1, null, treeInfoHelper);
                        node.SetImage(ListOfImages, false);
                        AddTreeNode(treenode, node);
                        root.OnItemAdded(child);
                    }

                    child = child.NextSibling;
                }

                if (changeSelectedNode)
                {
                    treenode.Expand();
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// True only when the selected node has the same schema as the parent of the clipboard
        /// node, has no AnchorRef, and neither that parent schema nor the selected node's parent is
        /// read-only. A clipboard node with no parent, no document or no selection gives false.
        /// </summary>
        public bool IsCurrentTreeNodePasteable()
        {
            if (document == null || nodeToCopy == null || nodeToCopy.ParentNode == null || SelectedNode == null)
                return false;
            bool result = false;
            XmlTreeNode curTNode = SelectedNode as XmlTreeNode;
            if (curTNode != null)
            {
                XmlSchemaElement clipboardNodeParentSchema = document.GetSchemaElement(nodeToCopy.ParentNode);
                XmlSchemaElement curTNodeSchema = curTNode.Schema;
                if (ReferenceEquals(curTNodeSchema, clipboardNodeParentSchema) &&
                    document.GetSchemaAttributeInternal(curTNode.Schema, "Lanlara:AnchorRef") == null &&
                    !document.GetSchemaAttributeInternal(clipboardNodeParentSchema, "Lanlara:ReadOnly", false) &&
                    !XmlWithSchemaDocument.IsNodeReadOnly(curTNode.XML.ParentNode))
                {
                    result = true;
                }
            }


            return result;
        }

        /// <summary>
        /// A node is copyable when its schema allows more than one occurrence (for example
        /// MaxOccurs 5 or unbounded), it has no AnchorRef, and its parent is not read-only in
        /// either the schema or the document.
        /// </summary>
        public bool IsCurrentTreeNodeCopyable()
        {
            if (document == null || SelectedNode == null)
                return false;
            bool result = false;
            XmlTreeNode curTNode = SelectedNode as XmlTreeNode;
            if (curTNode != null)
            {
                XmlSchemaElement curTNodeSchema = curTNode.Schema;
                XmlSchemaElement curTNodeParentSchema = XmlWithSchemaDocument.GetSchemaParent(curTNode.Schema);
                if (curTNodeSchema.MaxOccurs > 1 &&
                    document.GetSchemaAttributeInternal(curTNodeSchema, "Lanlara:AnchorRef") == null &&
                    !document.GetSchemaAttributeInternal(curTNodeParentSchema, "Lanlara:ReadOnly", false) &&
                    !XmlWithSchemaDocument.IsNodeReadOnly(curTNode.XML.ParentNode))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the children of parentTreeNode using the visibility tests of Expand, plus a
        /// rule for must-die nodes and the reference filter passed to each new node; every shown
        /// child gets a Tag with a running index.
        /// </summary>
        public void RefreshChildren(XmlTreeNode parentTreeNode, int deep = Int32.MaxValue)
        {
            if (parentTreeNode == null)
                return;
            BeginUpdate();
            try
            {
                ClearTreeNodeChildren(parentTreeNode);
                XmlNodeCM child = parentTreeNode.XML.FirstChild;

                // A must-die child is hidden when it is the parent's only XML child, or when its
                // schema has no AnchorRef. For example, with two children where the must-die one
                // has an AnchorRef, both are shown.
                bool oneParentNode = parentTreeNode.XML.ChildNodes.Count <= 1;

                int index = 0;
                while (child != null)
                {
                    XmlSchemaElement schChild = document.GetSchemaElement(child);

                    if (XmlWithSchemaDocument.IsMustDieNode(child) &&
                        (oneParentNode || !document.HasSchemaAttributeInternal(schChild, "Lanlara:AnchorRef")))
                    {
                        child = child.NextSibling;
                        continue;
                    }

                    if (XmlWithSchemaDocument.CheckSchemaComplexType(schChild) != null &&
                        XmlWithSchemaDocument.VisibleForUser(schChild, treeInfoHelper.userName, UserLevel, TreeName) &&
                        XmlWithSchemaDocument.VisibleForUser(child, treeInfoHelper.userName, UserLevel, TreeName) &&
                        document.CheckVisibleIf(child, document.GetSchemaAttributeInternal(schChild, "Lanlara:VisibleIf")) &&
                        document.GetSchemaAttributeInternal(document.GetSchemaElement(parentTreeNode.XML),
                            "Lanlara:Expandable", true))
                    {
                        XmlTreeNode node = new XmlTreeNode(document, child, document.GetSchemaElement(child), 
                            Int32.MaxValue, filteredNodes, treeInfoHelper);
                        node.SetImage(ListOfImages, false);
                        node.Tag = new XmlTreeNode.XmlTreeNodeInfo
                        {
                            anchor = XmlWithSchemaDocument.GetRecordAnchor(child, true),
                            index = index++,
                            isFavorite = XmlWithSchemaDocument.IsNodeFavorite(child)
                        };
                        AddTreeNode(parentTreeNode, node);
                    }
                    child = child.NextSibling;
                }

            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Rebuilds the tree for the remembered dictionary and keeps the document, images and
        /// reference filter.
        /// </summary>
        public void RefreshCurrentDictionary()
        {
            Clear(false, false, false);
            FillIn(document, currentDictionaryName);
        }

        /// <summary>
        /// After the node recomputes its colour, any existing entry for it in
        /// selectedNodesSavedColors is overwritten with the new BackColor.
        /// </summary>
        public void SetBackColor(XmlTreeNode treeNode)
        {
            if (treeNode == null)
                return;

            treeNode.SetBackColor();

            if (selectedNodesSavedColors.ContainsKey(treeNode))
            {
                selectedNodesSavedColors[treeNode] = treeNode.BackColor;
            }
        }

        #region Events

        /// <summary>
        /// Attaches the control's own selection, expansion and collapse handlers and the five
        /// document handlers. Each call site runs UnsubscribeEvents first, because attaching with
        /// += a second time would make every handler run twice.
        /// </summary>
        protected void SubscribeEvents()
        {
            AfterSelect += XMLTree_AfterSelect;
            BeforeExpand += XmlTree_BeforeExpand;
            AfterCollapse += XmlTree_AfterCollapse;
            if (document != null)
            {
                document.NodeInserted += document_NodeInserted;
                document.NodeRemoved += document_NodeRemoved;
                document.NodeChanged += document_NodeChanged;
                document.ReferenceChanged += document_ReferenceChanged;
                document.NodePartialLoaded += document_NodePartialLoaded;
            }
        }


        /// <summary>
        /// In C#, removing a delegate that is not attached has no effect, so this can be called
        /// before any rebuild and by Clear.
        /// </summary>
        protected void UnsubscribeEvents()
        {
            AfterSelect -= XMLTree_AfterSelect;
            BeforeExpand -= XmlTree_BeforeExpand;
            AfterCollapse -= XmlTree_AfterCollapse;
            if (document != null)
            {
                document.NodeInserted -= document_NodeInserted;
                document.NodeRemoved -= document_NodeRemoved;
                document.NodeChanged -= document_NodeChanged;
                document.ReferenceChanged -= document_ReferenceChanged;
                document.NodePartialLoaded -= document_NodePartialLoaded;
            }
        }

        #endregion

        /// <summary>
        /// Stores the mode and installs a new NodeSorter. Assigning TreeViewNodeSorter makes the
        /// TreeView sort with it, which is why this runs inside BeginUpdate/EndUpdate.
        /// </summary>
        public virtual void SetSort(TreeSortType sortType)
        {
            BeginUpdate();
            try
            {
                SortType = sortType;
                TreeViewNodeSorter = new NodeSorter(SortType);
            }
            finally
            {
                EndUpdate();
            }
        }

        // Updates lock image of node.
        public void RefreshNodeImage(XmlTreeNode treeNode, bool locked)
        {
            // A null node is ignored; otherwise the image is chosen again from ListOfImages with
            // the given lock state.
            if (treeNode == null)
                return;

            treeNode.SetImage(ListOfImages, locked);
        }

        // For add new nodes.
        public void Add(List<XmlNodeCM> nodes)
        {
            // All nodes are taken to share the parent of nodes[0], and that parent must have a
            // tree node or nothing is added. An empty list returns at once, still passing through
            // EndUpdate. Each shown node gets a Tag whose index is the parent's current child
            // count, so three nodes joining three existing children get 3, 4 and 5.
            BeginUpdate();
            try
            {
                if (nodes.Count == 0)
                    return;
                XmlNodeCM parent = nodes[0].ParentNode;
                XmlTreeNode parentTreeNode = FindTreeNode(parent);
                if (parentTreeNode == null)
                {
                    return;
                }

                XmlTreeNode node = null;

                foreach (XmlNodeCM xmlNode in nodes)
                {
                    XmlSchemaElement xmlNodeSchemaElement = document.GetSchemaElement(xmlNode);

                    // A must-die node is skipped, as in RefreshChildren.
                    if (XmlWithSchemaDocument.IsMustDieNode(xmlNode) &&
                        (parent.ChildNodes.Count <= 1 || !document.HasSchemaAttributeInternal(xmlNodeSchemaElement, "Lanlara:AnchorRef")))
                    {
                        continue;
                    }

                    if (XmlWithSchemaDocument.CheckSchemaComplexType(xmlNodeSchemaElement) != null &&
                        XmlWithSchemaDocument.VisibleForUser(xmlNodeSchemaElement, treeInfoHelper.userName, UserLevel, TreeName) &&
                        XmlWithSchemaDocument.VisibleForUser(xmlNode, treeInfoHelper.userName, UserLevel, TreeName) &&
                        document.GetSchemaAttributeInternal(document.GetSchemaElement(parent), "Lanlara:Expandable",
                            true))
                    {
                        node = new XmlTreeNode(document, xmlNode, xmlNodeSchemaElement, 1, 
                            null, treeInfoHelper);
                        node.SetImage(ListOfImages, false);
                        node.Tag = new XmlTreeNode.XmlTreeNodeInfo
                        {
                            anchor = XmlWithSchemaDocument.GetRecordAnchor(xmlNode, true),
                            index = parentTreeNode.Nodes.Count,
                            isFavorite = XmlWithSchemaDocument.IsNodeFavorite(xmlNode)
                        };
                        AddTreeNode(parentTreeNode, node);
                    }
                    // OnItemAdded is called for every node that was not skipped as must-die,
                    // including nodes that are not shown.
                    parentTreeNode.OnItemAdded(xmlNode);
                }

                parentTreeNode.SetTooltip(true);

                // With SelectNewNodes, the last shown node is scrolled into view, its parent
                // expanded and the node selected.
                if (SelectNewNodes && node != null)
                {
                    node.EnsureVisible();
                    parentTreeNode.Expand();
                    XmlTreeNode treeNode = FindTreeNode(node.XML);
                    if (treeNode != null)
                        SelectedNode = node;
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Saves expanding status in hashset. Hash contains XmlNodeCM. Use this method only when nodeset order is impossible to change. 
        /// </summary>
        /// <param name="startNode"></param>
        /// <param name="status"></param>
        private void SaveExpandStatus(XmlTreeNode startNode, HashSet<XmlNodeCM> status)
        {
            if (startNode.IsExpanded)
            {
                status.Add(startNode.XML); 
            }
            foreach (XmlTreeNode node in startNode.Nodes)
            {
                SaveExpandStatus(node, status);
            }
        }

        private void RestoreExpandStatus(XmlTreeNode startNode, HashSet<XmlNodeCM> status)
        {
            // Expanding here builds the children through BeforeExpand before the loop visits them,
            // so nested expanded nodes are restored level by level.
            if (status.Contains(startNode.XML)) 
            {
                startNode.Expand();
            }
            foreach (XmlTreeNode node in startNode.Nodes)
            {
                RestoreExpandStatus(node, status);
            }
        }

        /// <summary>
        /// Saves expanding status in hashset. Hash contains node name. Use this method when nodeset order may be changed.
        /// </summary>
        /// <param name="startNode"></param>
        /// <param name="status"></param>
        public void SaveExpandStatus(XmlTreeNode startNode, HashSet<string> status)
        {
            // Nodes with equal text share one entry, so when one of them was expanded, restoring
            // expands every node with that text.
            if (startNode.IsExpanded)
            {
                status.Add(startNode.Text);
            }
            foreach (XmlTreeNode node in startNode.Nodes)
            {
                SaveExpandStatus(node, status);
            }
        }

        public void RestoreExpandStatus(XmlTreeNode startNode, HashSet<string> status)
        {
            if (status.Contains(startNode.Text))
            {
                startNode.Expand();
            }
            foreach (XmlTreeNode node in startNode.Nodes)
            {
                RestoreExpandStatus(node, status);
            }
        }

        /// <summary>
        /// Refreshes the node's text and, if it is expanded, collapses it and expands the same
        /// branches again, which rebuilds their children from the document. saveExpandAsString
        /// selects the SaveExpandStatus overload that matches nodes by text instead of by XML node.
        /// </summary>
        public void RefreshNodeAndChildren(XmlTreeNode treeNode, bool saveExpandAsString)
        {
            if (treeNode != null)
            {
                treeNode.RefreshText();
                if (treeNode.IsExpanded)
                {
                    try
                    {
                        BeginUpdate();
                        var expandedNodes = new HashSet<XmlNodeCM>();
                        var expandedNodesAsString = new HashSet<String>();
                        if (saveExpandAsString)
                        {
                            SaveExpandStatus(treeNode, expandedNodesAsString);
                        } else
                        {
                            SaveExpandStatus(treeNode, expandedNodes);
                        }
                        // The expansion state is saved before the collapse because AfterCollapse
                        // discards the grandchildren it would otherwise be read from.
                        CollapseNode(treeNode);
                        if (saveExpandAsString)
                        { 
                            RestoreExpandStatus(treeNode, expandedNodesAsString);
                        } else
                        {
                            RestoreExpandStatus(treeNode, expandedNodes);
                        }
                    }
                    finally
                    {
                        EndUpdate();
                    }
                }
            }
        }

        /// <summary>
        /// Expects the node to carry an XmlTreeNodeInfo Tag. After the flag is set, Sort applies
        /// NodeSorter again, which puts favourites first in every mode, and the node's image is
        /// refreshed as unlocked.
        /// </summary>
        public void MakeNodeFavorite(XmlTreeNode treeNode, bool favoriteFlag)
        {
            var tag = (XmlTreeNode.XmlTreeNodeInfo) treeNode.Tag;
            tag.isFavorite = favoriteFlag;
            Sort();
            RefreshNodeImage(treeNode, false);
        }

        /// <summary>
        /// Both AddTreeNode overloads attach the node and then register it and every tree node
        /// already under it, so FindTreeNode can reach them.
        /// </summary>
        private void AddTreeNode(XmlTreeNode treeNode)
        {
            Nodes.Add(treeNode);
            AddTreeNodeHelper(treeNode);
        }

        private void AddTreeNode(XmlTreeNode parentTreeNode, XmlTreeNode treeNode)
        {
            parentTreeNode.Nodes.Add(treeNode);
            AddTreeNodeHelper(treeNode);
        }

        /// <summary>
        /// A later registration for the same XML node replaces the earlier entry.
        /// </summary>
        private void AddTreeNodeHelper(XmlTreeNode treeNode)
        {
            xmlNodesToTreeNodes[treeNode.XML] = treeNode;
            foreach (XmlTreeNode child in treeNode.Nodes)
            {
                AddTreeNodeHelper(child);
            }
        }

        /// <summary>
        /// Removes the children of treeNode, or every top node when treeNode is null, unregistering
        /// each removed node and its descendants before the collection is cleared.
        /// </summary>
        private void ClearTreeNodeChildren(XmlTreeNode treeNode)
        {
            if (treeNode != null)
            {
                foreach (XmlTreeNode child in treeNode.Nodes)
                {
                    ClearTreeNodeHelper(child);
                }
                treeNode.Nodes.Clear();
            }
            else
            {
                foreach (XmlTreeNode child in Nodes)
                {
                    ClearTreeNodeHelper(child);
                }
                Nodes.Clear();
            }
        }

        private void ClearTreeNodeHelper(XmlTreeNode treeNode)
        {
            xmlNodesToTreeNodes.Remove(treeNode.XML);
            foreach (XmlTreeNode child in treeNode.Nodes)
            {
                ClearTreeNodeHelper(child);
            }
        }

        /// <summary>
        /// Forwards a selection to OnNodeSelected with refresh false while ProcessSelectNode is on.
        /// A node that is not an XmlTreeNode is reported with null XML and schema.
        /// </summary>
        private void XMLTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (ProcessSelectNode)
            {
                XmlTreeNode treeNode = e.Node as XmlTreeNode;
                if (OnNodeSelected != null)
                {
                    OnNodeSelected(treeNode != null ? treeNode.XML : null, treeNode != null ? treeNode.Schema : null,
                        false);
                }
            }
        }

        /// <summary>
        /// Every expansion rebuilds the node's children from the document just before the node
        /// opens.
        /// </summary>
        private void XmlTree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            XmlTreeNode treeNode = e.Node as XmlTreeNode;
            Expand(treeNode, false);
        }

        /// <summary>
        /// When a non-top node collapses, its grandchildren are removed and unregistered while its
        /// direct children stay, so the node keeps children and its content is rebuilt on the next
        /// expansion.
        /// </summary>
        private void XmlTree_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            XmlTreeNode treeNode = e.Node as XmlTreeNode;

            if (treeNode != null && treeNode.Parent != null)
            {
                foreach (XmlTreeNode nd in treeNode.Nodes)
                {
                    ClearTreeNodeChildren(nd);
                }
            }
        }

        /// <summary>
        /// A value change can alter the node's displayed text and also which children a VisibleIf
        /// rule shows, so both updates run.
        /// </summary>
        private void document_NodeChanged(XmlNodeCM node)
        {
            UpdateTreeNodeText(node);
            UpdateVisibleIfNodes(node);
        }

        /// <summary>
        /// Ignored while processEvents is off. Otherwise the tree nodes for the changed reference
        /// and for the selected node refresh their texts; either of them may be absent from the
        /// tree.
        /// </summary>
        private void document_ReferenceChanged(XmlNodeCM reference, CAnchor newAnchor)
        {
            if (processEvents)
            {
                XmlTreeNode node = FindTreeNode(reference);
                if (node != null) //Reference can be filtered on FillIn
                {
                    node.RefreshText();
                }

                if (SelectedNode != null)
                {
                    node = FindTreeNode(((XmlTreeNode)SelectedNode).XML);
                    if (node != null) //SelectedNode may be absent
                    {
                        node.RefreshText();
                    }
                }

            }
        }


        /// <summary>
        /// Reflects an inserted XML node in the tree. Must-die nodes are skipped under the same
        /// rule as RefreshChildren, nothing happens when the parent is not displayed, and a visible
        /// complex node is added with a Tag whose index is the parent's current child count.
        /// </summary>
        private void document_NodeInserted(XmlNodeCM parentNode, XmlNodeCM node)
        {
            if (node == null)
                return;

            BeginUpdate();
            try
            {
                XmlSchemaElement xmlNodeSchemaElement = document.GetSchemaElement(node);

                if (XmlWithSchemaDocument.IsMustDieNode(node) &&
                    (parentNode.ChildNodes.Count <= 1 || !document.HasSchemaAttributeInternal(xmlNodeSchemaElement, "Lanlara:AnchorRef")))
                    return;

                XmlTreeNode dad = FindTreeNode(parentNode);
                if (dad == null)
                {
                    return;
                }
                if (XmlWithSchemaDocument.CheckSchemaComplexType(xmlNodeSchemaElement) != null &&
                    XmlWithSchemaDocument.VisibleForUser(xmlNodeSchemaElement, treeInfoHelper.userName, UserLevel, TreeName)
                    && XmlWithSchemaDocument.VisibleForUser(node, treeInfoHelper.userName, UserLevel, TreeName) &&
                    document.GetSchemaAttributeInternal(document.GetSchemaElement(parentNode), "Lanlara:Expandable",
                        true))
                {
                    XmlTreeNode child = new XmlTreeNode(document, node, xmlNodeSchemaElement, 1, 
                        null, treeInfoHelper);
                    child.SetImage(ListOfImages, false);
                    child.Tag = new XmlTreeNode.XmlTreeNodeInfo
                      {
                          anchor = XmlWithSchemaDocument.GetRecordAnchor(node, true),
                          index = dad.Nodes.Count,
                          isFavorite = XmlWithSchemaDocument.IsNodeFavorite(node)
                      };
                    AddTreeNode(dad, child);
                    // Selecting the new node raises OnNodeSelected through AfterSelect unless
                    // ProcessSelectNode is off.
                    if (SelectNewNodes)
                    {
                        child.EnsureVisible();
                        dad.Expand();
                        XmlTreeNode treeNode = FindTreeNode(child.XML);
                        if (treeNode != null)
                            SelectedNode = child;
                    }
                }
                // The parent is notified and its tooltip refreshed even when the inserted node
                // itself stays hidden.
                dad.OnItemAdded(node);
                dad.SetTooltip(true);
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Removes the tree node of the removed XML node, moves the selection to the parent if the
        /// removed node was selected, and notifies the parent. XML nodes that were never displayed
        /// are ignored.
        /// </summary>
        private void document_NodeRemoved(XmlNodeCM parentNode, XmlNodeCM node)
        {
            BeginUpdate();
            try
            {
                XmlTreeNode treeNode = FindTreeNode(node);
                if (treeNode == null)
                {
                    return;
                }
                // The removed tree node and its descendants leave xmlNodesToTreeNodes too.
                ClearTreeNodeHelper(treeNode);
                treeNode.Remove();

                if (SelectedNode == treeNode)
                {
                    SelectedNode = FindTreeNode(parentNode);
                }

                XmlTreeNode dad = FindTreeNode(parentNode);
                if (dad != null) // may be null if node is filtered
                {
                    dad.OnItemRemoved(node);
                    dad.SetTooltip(true);
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Partial loading replaces an XML node with a new object, so the existing tree node is
        /// registered under the new key and the old key is dropped. Dictionary.Add requires that
        /// the new node is not already a key.
        /// </summary>
        private void document_NodePartialLoaded(XmlNodeCM node, XmlNodeCM oldNode)
        {
            xmlNodesToTreeNodes.TryGetValue(oldNode, out var tn);
            if (tn == null) return;

            xmlNodesToTreeNodes.Add(node, tn);
            xmlNodesToTreeNodes.Remove(oldNode);
        }

        /// <summary>
        /// Asks once for confirmation covering all selected nodes, then deletes each one through
        /// the document while showing progress; a false result from a progress step stops the
        /// remaining deletions. When GetAnchorsReferencedTo finds references to a node, the user is
        /// asked again, and Yes passes deleteAll to CanRemoveItem and removes the node's children
        /// recursively first. A refused deletion shows its reason and the loop goes on.
        /// </summary>
        public virtual void OnDeleteCurrentNode(object sender, EventArgs e)
        {
            string message = null;

            if (MessagesGUI.MessageBox(Parent, (SelectedNodes.Count == 1)
                                                   ? String.Format(Xml.Messages.Get("ConfirmDelete"),
                                                       SelectedNodes[0].Text)
                                                   : Xml.Messages.Get("ConfirmDeleteMultiple"),
                Xml.Messages.Get("Confirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) !=
                DialogResult.Yes)
                return;

            TreeNode treeNodeToSelect = null;

            //find next visible node
            int indexMin = Int32.MaxValue;
            int indexMax = 0;
            // The node to select afterwards is chosen before anything is deleted: the visible node
            // after the selected node with the highest Index, or else the one before the node with
            // the lowest Index. For example, selected indexes 2 and 5 lead to the node shown after
            // index 5.
            foreach (TreeNode node in SelectedNodes)
            {
                int index = node.Index;
                indexMin = Math.Min(indexMin, index);
                indexMax = Math.Max(indexMax, index);
            }

            //try to find visible node past removed one
            foreach (TreeNode node in SelectedNodes)
            {
                if (node.Index == indexMax)
                {
                    treeNodeToSelect = node.NextVisibleNode;
                    break;
                }
            }
            //if not found, try to find visible node earlier removed one
            if (treeNodeToSelect == null)
            {
                foreach (TreeNode node in SelectedNodes)
                {
                    if (node.Index == indexMin)
                    {
                        treeNodeToSelect = node.PrevVisibleNode;
                        break;
                    }
                }
            }

            bool needSelect = false;
            // The selection is copied because removals change SelectedNodes during the loop.
            List<TreeNode> nds = new List<TreeNode>(SelectedNodes);

            // Selection events are turned off during the loop, since removals move the selection,
            // and the previous ProcessSelectNode value is restored in finally.
            bool processSelectNode = ProcessSelectNode;
            try
            {
                ProcessSelectNode = false;
                BeginUpdate();
                document.Progress.Progress_JobStarted(Xml.Messages.Get("DocumentProcessing"));
                document.Progress.Progress_TaskStarted(Xml.Messages.Get("Deleting"), nds.Count, true);

                for (int i = 0; i < nds.Count; i++)
                {
                    var tree = (XmlTreeNode)nds[i];
                    var node = tree.XML;
                    var name = document.GetNodeUINameInternal(node, document.GetSchemaElement (node), false);
                    // The step text counts from zero, so the first of three nodes shows (0/3).
                    if (!document.Progress.Progress_Step(
                        string.Format(Xml.Messages.Get("LoggingRemoveNode"), name) + string.Format("({0}/{1})", i, nds.Count)))
                        break;

                    var anchors = new UniqueList<CAnchor>();
                    document.GetAnchorsReferencedTo(node, anchors, true, document.DBConnection != null);
                    var deleteAll = false;
                    if (anchors.Count > 0)
                    {
                        var answer = MessagesGUI.MessageBox(Xml.Messages.Get("DictRecordHasLinksWarning"),
                            string.Format(Xml.Messages.Get("ConfirmDelete"), name),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (answer == DialogResult.Yes)
                            deleteAll = true;
                    }
                    if (document.CanRemoveItem(node, ref message, deleteAll))
                    {
                        if (deleteAll)
                        {
                            //Нужно рекурсивно удалить все дочерние ноды, они не будут удалены с помощью root.RemoveChild.
                            document.RemoveAllChildrenRecursively(node);
                        }
                        document.RemoveNode(node);
                        needSelect = true;
                    }
                    else
                    {
                        MessagesGUI.DisplayImpossible(Xml.Messages.Get(message));
                    }
                }
            }
            finally
            {
                ProcessSelectNode = processSelectNode;
                document.Progress.Progress_JobStopped();
                EndUpdate();
            }

            // The saved neighbour is selected only if at least one deletion succeeded.
            if (needSelect)
                SelectedNode = treeNodeToSelect;
        }

        protected virtual void OnDuplicateCurrentNode(object sender, EventArgs e)
        {
            CopySelectedNode();
            Paste();
        }

        private void OnDictionaryRefSingle(object sender, EventArgs e)
        {
            DoDictionaryRefChange(true, anchorRef);
        }

        private void OnDictionaryRef(object sender, EventArgs e)
        {
            DoDictionaryRefChange(false, anchorRef);
        }

        /// <summary>
        /// isSingle edits the selected node's own reference in DictionaryRefSingle. Otherwise the
        /// selected node is a container whose first schema child describes the references: a
        /// Lanlara:Editor attribute opens a custom dialog from CustomDialogFactory, a child with
        /// exactly one occurrence and an existing XML child opens the single dialog on that child,
        /// and any other case opens DictionaryRefs for the whole container. Accepted dialogs raise
        /// OnNodeSelected with refresh true and refresh the text, but only when a handler is
        /// attached.
        /// </summary>
        public void DoDictionaryRefChange(bool isSingle, string anchorref)
        {
            try
            {
                XmlTreeNode selectedNode = (XmlTreeNode) SelectedNode;
                if (selectedNode == null)
                {
                    return;
                }
                XmlNodeCM node = selectedNode.XML;
                // вызов формы редактирования ссылок
                if (isSingle)
                {
                    // единственная ссылка
                    DictionaryRefSingle refDialog = new DictionaryRefSingle(document, anchorref, node);
                    if (refDialog.ShowDialog(Parent) == DialogResult.OK)
                    {
                        if (OnNodeSelected != null)
                        {
                            OnNodeSelected(node, document.GetSchemaElement(node), true);
                            selectedNode.RefreshText();
                        }
                    }
                }
                else
                {
                    XmlNodeCM parent = selectedNode.XML;
                    XmlSchemaElement childType =
                        (XmlSchemaElement) XmlWithSchemaDocument.GetSchemaChildren(document.GetSchemaElement(parent))[0];
                    // An unbounded MaxOccurs arrives as Decimal.MaxValue and becomes -1. For
                    // example, MinOccurs 0 with unbounded gives 0 and -1, which leads to
                    // DictionaryRefs.
                    int minOccurs = (int)childType.MinOccurs;
                    int maxOccurs = (childType.MaxOccurs == Decimal.MaxValue ? -1 : (int)childType.MaxOccurs);
                    Form editForm;
                    string editor = document.GetSchemaAttributeInternal(selectedNode.Schema, "Lanlara:Editor", null); ;
                    if (editor != null)
                    {
                        string editorParams = document.GetSchemaAttributeInternal(selectedNode.Schema, "Lanlara:EditorParams", null);
                        CustomDialogFactory factory = new CustomDialogFactory(editor, editorParams, document);
                        CustomDialog customDlg = factory.CreateDialog(parent, null);
                        factory.InitDialog(customDlg, null,parent);
                        if (customDlg.DoModal())
                        {
                            if (OnNodeSelected != null)
                            {
                                SelectedNode = selectedNode;
                                OnNodeSelected(parent, document.GetSchemaElement(parent), true);
                                selectedNode.RefreshText();
                            }

                        }

                        return;

                    } else
                    {
                        // выбор ссылок в словаре
                        if (minOccurs == 1 && maxOccurs == 1 && parent.HasChildNodes
                        ) // 1 образец - единственная ссылка
                        {
                            editForm = new DictionaryRefSingle(document, anchorref, parent.FirstChild);
                        }
                        else
                        {
                            editForm = new DictionaryRefs(document, anchorref, parent, document.GetSchemaElement(parent));
                        }
                        if (editForm.ShowDialog(Parent) == DialogResult.OK)
                        {
                            if (OnNodeSelected != null)
                            {
                                SelectedNode = selectedNode;
                                OnNodeSelected(parent, document.GetSchemaElement(parent), true);
                                selectedNode.RefreshText();
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while opening or applying a dialog is shown to the user instead of
                // being thrown.
                MessagesGUI.DisplayError(ex);
            }
        }

        /// <summary>
        /// Creates the child chosen when the menu was built and raises OnNodeCreated when the
        /// result is not null.
        /// </summary>
        public virtual void OnCreateChildNode(object sender, EventArgs e)
        {
            XmlNodeCM childNode = CreateChildNodeImpl();
            if (childNode != null && OnNodeCreated != null)
                OnNodeCreated(childNode);
        }

        protected virtual void OnExpandNodes(object sender, EventArgs e)
        {
            ExpandAllNodes(SelectedNodes);
        }

        /// <summary>
        /// Delete, with AllowDEL on, checks only the first selected node for the Creatable and
        /// read-only flags, then runs the same confirmation and deletion as the menu item for the
        /// whole selection.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.KeyCode == Keys.Delete && AllowDEL)
            {
                XmlTreeNode node = SelectedNodes.Count > 0 ? (XmlTreeNode)SelectedNodes[0] : null;
                if (node != null)
                {
                    XmlSchemaElement schemaElement = node.Schema;
                    XmlSchemaElement schemaParent = XmlWithSchemaDocument.GetSchemaParent(schemaElement);

                    if (document.GetSchemaAttributeInternal(schemaElement, "Lanlara:Creatable", false) &&
                        !XmlWithSchemaDocument.IsNodeReadOnly(node.XML) &&
                        !document.GetSchemaAttributeInternal(schemaParent, "Lanlara:ReadOnly", false) &&
                        !XmlWithSchemaDocument.IsNodeReadOnly(node.XML.ParentNode)
                        )
                    {
                        OnDeleteCurrentNode(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the clicked item by comparing its text with the localized captions used in
        /// FillInPopupMenu. A sender that is not a menu item, or text matching none of them, gives
        /// Ascending. The new mode is applied and then reported through OnSortChanged.
        /// </summary>
        public virtual void OnTreeSort(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            TreeSortType sort = TreeSortType.Ascending;
            if ((item != null))
            {
                if (item.Text == Xml.Messages.Get("TreeSortAscending"))
                {
                    sort = TreeSortType.Ascending;
                }
                else if (item.Text == Xml.Messages.Get("TreeSortDescending"))
                {
                    sort = TreeSortType.Descending;
                }
                if (item.Text == Xml.Messages.Get("TreeSortNewFirst"))
                {
                    sort = TreeSortType.NewFirst;
                }
                else if (item.Text == Xml.Messages.Get("TreeSortOldFirst"))
                {
                    sort = TreeSortType.OldFirst;
                }
                else if (item.Text == Xml.Messages.Get("TreeSortModifiedNewFirst"))
                {
                    sort = TreeSortType.ModifiedNewFirst;
                }
                else if (item.Text == Xml.Messages.Get("TreeSortModifiedOldFirst"))
                {
                    sort = TreeSortType.ModifiedOldFirst;
                }
            }
            SetSort(sort);

            if (OnSortChanged != null)
                OnSortChanged(sort);
        }

        #region CustomDraw

        /// <summary>
        /// In the custom style, a node that shows a state image gets index 1 when expanded and 0
        /// when collapsed. -1 means no state image, and such a node is left unchanged.
        /// </summary>
        protected override void OnAfterExpand(TreeViewEventArgs e)
        {
            base.OnAfterExpand(e);
            if (treeInfoHelper.noLinesAndPlusSignStyle)
            {
                if (e.Node.StateImageIndex != -1)
                    e.Node.StateImageIndex = 1;
            }

        }

        protected override void OnAfterCollapse(TreeViewEventArgs e)
        {
            base.OnAfterCollapse(e);
            if (treeInfoHelper.noLinesAndPlusSignStyle)
            {
                if (e.Node.StateImageIndex != -1)
                    e.Node.StateImageIndex = 0;
            }
        }

        /// <summary>
        /// In the custom style, which has no plus signs, a left button press is hit-tested through
        /// SendMessage with a TV_HITTESTINFO. When flag 0x40 is set in the result, the node under
        /// the point is toggled. The base handler runs first, and any exception is logged instead
        /// of leaving the message handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try //just to be sure
            {
                base.WndProc(ref m);
                if (!treeInfoHelper.noLinesAndPlusSignStyle)
                    return;

                if (m.Msg != 0x0201)
                    return; //not left button down
                WinAPI.WinAPI.TV_HITTESTINFO info = new WinAPI.WinAPI.TV_HITTESTINFO();
                // The click point is packed into LParam as low and high 16-bit words read as
                // signed shorts; for example, 0x00140032 gives x 50 and y 20.
                info.pt_x = (short)(m.LParam.ToInt32() & 0xffff);
                info.pt_y = (short)((m.LParam.ToInt32() >> 16) & 0xffff);
                WinAPI.WinAPI.SendMessage(new HandleRef(this, Handle), 0x1111, 0, info);
                if ((info.flags & 0x40) != 0)
                {
                    TreeViewHitTestInfo hitTestInfo = HitTest(info.pt_x, info.pt_y);
                    if (hitTestInfo.Node != null)
                    {
                        if (hitTestInfo.Node.IsExpanded)
                        {
                            hitTestInfo.Node.Collapse();
                        }
                        else
                        {
                            hitTestInfo.Node.Expand();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        #endregion

        #region NodeSorter
        /// <summary>
        /// Orders sibling tree nodes by the XmlTreeNodeInfo in their Tags. Favourites come first in
        /// every mode; the remaining nodes are ordered by ordinal text, by CAnchor.Compare on their
        /// anchors, or by the stored index, and each of these is reversed by its opposite mode.
        /// </summary>
        private class NodeSorter : IComparer
        {
            //Warning!: this comparator imposes orderings that are inconsistent with equals. 
            //It is the best decision to improve speed.
            private readonly TreeSortType sortType;
            public NodeSorter(TreeSortType sortType)
            {
                this.sortType = sortType;
            }

            public int Compare(object x, object y)
            {
                XmlTreeNode tx = x as XmlTreeNode;
                XmlTreeNode ty = y as XmlTreeNode;
                // For example, under OldFirst a favourite always comes before a non-favourite, and
                // between two non-favourites the one with the smaller anchor by CAnchor.Compare
                // comes first; NewFirst negates that result.
                if (tx != null && ty != null && (tx.Tag != null && ty.Tag != null))
                {
                    switch (sortType)
                    {
                        case TreeSortType.Ascending:
                        {
                            var a = (XmlTreeNode.XmlTreeNodeInfo)tx.Tag;
                            var b = (XmlTreeNode.XmlTreeNodeInfo)ty.Tag;
                            if (a.isFavorite && !b.isFavorite)
                                return -1;
                            if (!a.isFavorite && b.isFavorite)
                                return 1;
                            return String.CompareOrdinal(tx.Text, ty.Text);
                        }

                        case TreeSortType.Descending:
                        {
                            var a = (XmlTreeNode.XmlTreeNodeInfo)tx.Tag;
                            var b = (XmlTreeNode.XmlTreeNodeInfo)ty.Tag;
                            if (a.isFavorite && !b.isFavorite)
                                return -1;
                            if (!a.isFavorite && b.isFavorite)
                                return 1;
                            return -String.CompareOrdinal(tx.Text, ty.Text);
                        }

                        case TreeSortType.NewFirst:
                        {
                            var a = (XmlTreeNode.XmlTreeNodeInfo)tx.Tag;
                            var b = (XmlTreeNode.XmlTreeNodeInfo)ty.Tag;
                            if (a.isFavorite && !b.isFavorite)
                                return -1;
                            if (!a.isFavorite && b.isFavorite)
                                return 1;
                            return -CAnchor.Compare(a.anchor, b.anchor);
                        }

                        case TreeSortType.OldFirst:
                        {
                            var a = (XmlTreeNode.XmlTreeNodeInfo)tx.Tag;
                            var b = (XmlTreeNode.XmlTreeNodeInfo)ty.Tag;
                            if (a.isFavorite && !b.isFavorite)
                                return -1;
                            if (!a.isFavorite && b.isFavorite)
                                return 1;
                            return CAnchor.Compare(a.anchor, b.anchor);
                        }

                        // ModifiedNewFirst is the reverse of the index order used by
                        // ModifiedOldFirst.
                        case TreeSortType.ModifiedNewFirst:
                        {
                            var a = (XmlTreeNode.XmlTreeNodeInfo)tx.Tag;
                            var b = (XmlTreeNode.XmlTreeNodeInfo)ty.Tag;
                            if (a.isFavorite && !b.isFavorite)
                                return -1;
                            if (!a.isFavorite && b.isFavorite)
                                return 1;
                            if (a.index < b.index)
                                return 1;
                            if (a.index > b.index)
                                return -1;
                            return 0;
                        }

                        case TreeSortType.ModifiedOldFirst:
                        {
                            var a = (XmlTreeNode.XmlTreeNodeInfo)tx.Tag;
                            var b = (XmlTreeNode.XmlTreeNodeInfo)ty.Tag;
                            if (a.isFavorite && !b.isFavorite)
                                return -1;
                            if (!a.isFavorite && b.isFavorite)
                                return 1;
                            if (a.index < b.index)
                                return -1;
                            if (a.index > b.index)
                                return 1;
                            return 0;
                        }
                    }
                }
                // Fallback when either node is not an XmlTreeNode or has no Tag: a dictionary node
                // with a tree parent is placed after the other node, while a top-level dictionary
                // or any other node compares as equal.
                if (tx != null && XmlWithSchemaDocument.IsDictionary(tx.XML))
                {
                    if (tx.Parent == null)
                        return 0;
                    return 1;
                }
                return 0;
            }
        }

        #endregion

        /// <summary>
        /// Plain set of public fields, with the same instance handed to the tree nodes. userName is
        /// set by SetUserName, userLevel and the two flags by the control's properties, and
        /// parentEntryDelimiter by FillIn from the schema flags.
        /// </summary>
        public class TreeInfoHelper
        {
            public string userName;
            public int userLevel;
            public bool showChildrenWithoutIdentity;
            public bool noLinesAndPlusSignStyle;
            public string parentEntryDelimiter;

            public TreeInfoHelper()
            { }
            
        }

        /// <summary>
        /// Each value matches one case of NodeSorter and one item of the sort submenu. The
        /// constructor sets OldFirst as the default.
        /// </summary>
        public enum TreeSortType
        {
            Ascending = 0,
            Descending = 1,
            NewFirst = 2,
            OldFirst = 3,
            ModifiedNewFirst = 4,
            ModifiedOldFirst = 5
        } ;
    }
}
