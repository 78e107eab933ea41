/*
 * Represents one XML element in a Windows Forms tree, pairing the element with its schema
 * declaration. It builds child nodes from the element's children that the schema, user visibility
 * and VisibleIf rules allow. The base constructor sets text, tooltip and back color from the
 * schema; the depth constructor adds descendants down to a given number of levels, and the
 * dictionary constructor builds one level, or the records under a named dictionary. After
 * building, SetImage assigns icons over the subtree, and the OnItem methods keep text and state
 * icons current when the XML changes. The shared document and TreeInfoHelper supply the lookups
 * and display options for every node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.Xml;
using System.Xml;
using System.Security.Cryptography;

namespace Lanlara.XmlTree
{
    public sealed class XmlTreeNode : TreeNode
    {
        /// <summary>
        /// Stored in Tag of nodes placed under a dictionary. It holds the anchor, the position
        /// among the nodes tagged under that parent counting from 0, and whether the node is a
        /// favorite.
        /// </summary>
        internal class XmlTreeNodeInfo
        {
            public CAnchor anchor;
            public int index;
            public bool isFavorite;
        }

        private XmlWithSchemaDocument document;
        public XmlNodeCM XML { get; set; }
        public XmlSchemaElement Schema { get; private set; }

        /// <summary>
        /// XML nodes whose values make up this node's display name; OnItemChanged refreshes the
        /// text when one of them changes, and OnItemAdded recomputes the set.
        /// </summary>
        private UniqueList<XmlNodeCM> nameElements;
        /// <summary>
        /// Read once from the schema attribute Lanlara:Expandable, defaulting to true; when false,
        /// no children are built and SetImage does not recurse.
        /// </summary>
        private readonly bool expandable;

        /// <summary>
        /// Options shared by the nodes of one tree: user name and level for visibility, whether
        /// children without identity are shown, the parent name delimiter, and the state icon
        /// style.
        /// </summary>
        private readonly XmlTree.TreeInfoHelper treeInfoHelper;

        public XmlTreeNode(XmlWithSchemaDocument doc, XmlNodeCM element, XmlSchemaElement schemaElement, XmlTree.TreeInfoHelper treeNodeHelperInfo)
        {
            document = doc;
            XML = element;
            Schema = schemaElement;
            treeInfoHelper = treeNodeHelperInfo;
            // RefreshText reads document, XML, Schema and treeInfoHelper, so it runs only after
            // all four are assigned.
            RefreshText();
            expandable = document.GetSchemaAttributeInternal(schemaElement, "Lanlara:Expandable", true);
            nameElements = XmlWithSchemaDocument.GetNodeUINameNodes(element, schemaElement);
            SetTooltip(true);
            // A freshly constructed node is not in a TreeView yet, so only the schema color can
            // apply here.
            SetBackColor();
        }

        /// <summary>
        /// deep is the number of levels still to build, and 0 builds no children. Each child gets
        /// deep - 1 and no filter, so filteredNodes limits only this node's direct children.
        /// </summary>
        internal XmlTreeNode(XmlWithSchemaDocument doc, XmlNodeCM element, XmlSchemaElement schemaElement, int deep, UniqueList<CAnchor> filteredNodes, XmlTree.TreeInfoHelper treeNodeHelperInfo)
            : this(doc, element, schemaElement, treeNodeHelperInfo)
        {
            if (expandable)
            {
                if (deep > 0)
                {
                    bool LoopBreak = false;
                    XmlSchemaObjectCollection children = XmlWithSchemaDocument.GetSchemaChildren(schemaElement);
                    if (children != null)
                    {
                        foreach (XmlSchemaObject childObject in children)
                        {
                            XmlSchemaElement child = (XmlSchemaElement)childObject;
                            // A schema child is used only when it is a complex type, the XML
                            // element has any children, and the user may see it in the tree;
                            // unless the options allow otherwise, it must also have an identity.
                            if (XmlWithSchemaDocument.CheckSchemaComplexType(child) != null &&
                                element.HasChildNodes &&
                                XmlWithSchemaDocument.VisibleForUser(child, treeNodeHelperInfo.userName, treeNodeHelperInfo.userLevel, "tree"))
                            {
                                if (treeNodeHelperInfo.showChildrenWithoutIdentity || XmlWithSchemaDocument.IsHaveIdentity(child))
                                {
                                    // The XML children are scanned once per schema child, so the
                                    // children appear grouped in schema order rather than in
                                    // document order.
                                    XmlNodeCM childNode = element.FirstChild;
                                    bool severalChildren = element.ChildNodes.Count > 1;
                                    string visibleIf = document.GetSchemaAttributeInternal(child, "Lanlara:VisibleIf", null);
                                    string anchorRef = document.GetSchemaAttributeInternal(child, "Lanlara:AnchorRef", null);
                                    int dictionaryIndex = 0;
                                    while (childNode != null)
                                    {
                                        if (childNode.NodeType == XmlNodeType.Element && childNode.Name.Equals(child.Name) &&
                                            XmlWithSchemaDocument.VisibleForUser(childNode, treeNodeHelperInfo.userName, treeNodeHelperInfo.userLevel, "tree") &&
                                            document.CheckVisibleIf(childNode, visibleIf))
                                        {
                                            // Nodes flagged by IsMustDieNode are hidden, except
                                            // when the parent has more than one child node and the
                                            // schema child has a Lanlara:AnchorRef.
                                            if (!XmlWithSchemaDocument.IsMustDieNode(childNode) || (severalChildren && !string.IsNullOrEmpty(anchorRef)))
                                            {
                                                CAnchor record = XmlWithSchemaDocument.GetRecordAnchor(childNode, true);
                                                // A record passes when there is no filter, when it
                                                // has no anchor, or when its anchor is in the
                                                // filter.
                                                if (filteredNodes == null || record.IsEmpty() ||
                                                    filteredNodes.Contains(record))
                                                {
                                                    XmlTreeNode node = new XmlTreeNode(document, childNode, child, deep - 1, null, treeNodeHelperInfo);
                                                    // Only a non-dictionary node directly under a
                                                    // dictionary gets an XmlTreeNodeInfo tag, and
                                                    // dictionaryIndex counts only such nodes.
                                                    if (!XmlWithSchemaDocument.IsDictionary(childNode) && XmlWithSchemaDocument.IsDictionary(element))
                                                    {
                                                        XmlTreeNodeInfo info = new XmlTreeNodeInfo();
                                                        info.anchor = XmlWithSchemaDocument.GetRecordAnchor(childNode, true);
                                                        info.index = dictionaryIndex++;
                                                        info.isFavorite = XmlWithSchemaDocument.IsNodeFavorite(childNode);
                                                        node.Tag = info;
                                                    }
                                                    Nodes.Add(node);
                                                    // With one level left, the first added child ends
                                                    // both loops, so the node gets a single child and
                                                    // FirstNode is non-null. For example, deep 1 on an
                                                    // element with ten matching records adds just the
                                                    // first.
                                                    if (deep == 1)
                                                    {
                                                        LoopBreak = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        childNode = childNode.NextSibling;
                                    }
                                }
                            }
                            if (LoopBreak)
                            {
                                break;
                            }
                        }
                    }
                    SetBackColor();
                }
            }
            // In this style the state icon is 0 for a node with children and 2 for a leaf.
            if (treeNodeHelperInfo.noLinesAndPlusSignStyle)
            {
                if (FirstNode != null)
                    StateImageIndex = 0;
                else
                    StateImageIndex = 2;
            }
        }

        /// <summary>
        /// With dictionaryName null, each visible child element is added as a node without children
        /// of its own, and it is tagged when it sits under a dictionary. With a name, only child
        /// dictionaries of that name are added. Each is built with deep 1 and the filter, so it
        /// carries at most its first record that passes the filter, and it is tagged with its index
        /// among the added dictionaries. Nodes flagged by IsMustDieNode are always skipped here.
        /// </summary>
        internal XmlTreeNode(XmlWithSchemaDocument doc, XmlNodeCM element, XmlSchemaElement schemaElement, string dictionaryName, UniqueList<CAnchor> filteredNodes, XmlTree.TreeInfoHelper treeNodeHelperInfo)
            : this(doc, element, schemaElement, treeNodeHelperInfo)
        {
            if (expandable)
            {
                XmlSchemaObjectCollection children = XmlWithSchemaDocument.GetSchemaChildren(schemaElement);
                if (children != null)
                {
                    foreach (XmlSchemaObject childObject in children)
                    {
                        XmlSchemaElement child = (XmlSchemaElement)childObject;
                        if (XmlWithSchemaDocument.CheckSchemaComplexType(child) != null &&
                            element.HasChildNodes &&
                            XmlWithSchemaDocument.VisibleForUser(child, treeNodeHelperInfo.userName, treeNodeHelperInfo.userLevel, "tree"))
                        {
                            if (treeNodeHelperInfo.showChildrenWithoutIdentity || XmlWithSchemaDocument.IsHaveIdentity(child))
                            {
                                string visibleIf = document.GetSchemaAttributeInternal(child, "Lanlara:VisibleIf", null);
                                XmlNodeCM childNode = element.FirstChild;
                                int dictionaryIndex = 0;
                                while (childNode != null)
                                {
                                    if (childNode.NodeType == XmlNodeType.Element && childNode.Name.Equals(child.Name) &&
                                        XmlWithSchemaDocument.VisibleForUser(childNode, treeNodeHelperInfo.userName, treeNodeHelperInfo.userLevel, "tree") &&
                                        document.CheckVisibleIf(childNode, visibleIf))
                                    {
                                        if (dictionaryName == null || (XmlWithSchemaDocument.IsDictionary(childNode) && childNode.Name.Equals(dictionaryName)))
                                        {
                                            if (!XmlWithSchemaDocument.IsMustDieNode(childNode))
                                            {
                                                if (dictionaryName == null)
                                                {
                                                    XmlTreeNode node = new XmlTreeNode(document, childNode, child, treeNodeHelperInfo);
                                                    if (!XmlWithSchemaDocument.IsDictionary(childNode) && XmlWithSchemaDocument.IsDictionary(element))
                                                    {
                                                        XmlTreeNodeInfo info = new XmlTreeNodeInfo();
                                                        info.anchor = XmlWithSchemaDocument.GetRecordAnchor(childNode, true);
                                                        info.index = dictionaryIndex++;
                                                        info.isFavorite = XmlWithSchemaDocument.IsNodeFavorite(childNode);
                                                        node.Tag = info;
                                                    }
                                                    Nodes.Add(node);
                                                }
                                                else
                                                {
                                                    XmlTreeNodeInfo info = new XmlTreeNodeInfo();
                                                    info.anchor = XmlWithSchemaDocument.GetRecordAnchor(childNode, true);
                                                    info.index = dictionaryIndex++;
                                                    info.isFavorite = XmlWithSchemaDocument.IsNodeFavorite(childNode);
                                                    XmlTreeNode node = new XmlTreeNode(document, childNode, child, 1, filteredNodes, treeNodeHelperInfo);
                                                    node.Tag = info;
                                                    Nodes.Add(node);
                                                }
                                            }
                                        }
                                    }
                                    childNode = childNode.NextSibling;
                                }
                            }
                        }
                    }
                }
            }
            if (treeNodeHelperInfo.noLinesAndPlusSignStyle)
            {
                if (FirstNode != null)
                    StateImageIndex = 0;
                else
                    StateImageIndex = 2;
            }
        }

        /// <summary>
        /// Icon indexes: 3 locked, 2 favourite, 1 for AnchorRef elements or a Lanlara:Image name
        /// not in the list, 0 by default. Favourite overrides the schema image. The same locked
        /// flag is applied to the whole subtree.
        /// </summary>
        public void SetImage(List<string> ImagesList, bool locked = false)
        {
            if (locked)
            {
                ImageIndex = 3;
                SelectedImageIndex = 3;
            }
            else
            {
                string img = document.GetSchemaAttributeInternal(Schema, "Lanlara:Image", null);
                if (img == null)
                {
                    ImageIndex = 0;
                    SelectedImageIndex = 0;
                    if (document.HasSchemaAttributeInternal(Schema, "Lanlara:AnchorRef"))
                    {
                        ImageIndex = 1;
                        SelectedImageIndex = 1;
                    }
                }
                else
                {
                    // The result is -1 for an empty image name or one not in the list; both get
                    // icon 1.
                    int index = GetFromImageList(img, ImagesList);
                    ImageIndex = index == -1 ? 1 : index;
                    SelectedImageIndex = index == -1 ? 1 : index;
                }
                if (XmlWithSchemaDocument.IsNodeFavorite(XML))
                {
                    ImageIndex = 2;
                    SelectedImageIndex = 2;
                }
            }
            if (expandable && FirstNode != null)
            {
                foreach (TreeNode n in Nodes)
                {
                    ((XmlTreeNode)n).SetImage(ImagesList, locked);
                }
            }
        }

        /// <summary>
        /// Searches depth first by reference. Returns this node when it wraps xmlnode, otherwise
        /// the first match among the built descendants, or null. Children that are not XmlTreeNode
        /// are skipped, and elements that were never built into nodes are not found.
        /// </summary>
        public XmlTreeNode FindTreeNode(XmlNodeCM xmlnode)
        {
            if (xmlnode == XML)
            {
                return (this);
            }

            if (FirstNode != null)
            {
                for (TreeNode node = FirstNode; node != null; node = node.NextNode)
                {
                    XmlTreeNode childTreeNode = node as XmlTreeNode;
                    if (childTreeNode != null)
                    {
                        XmlTreeNode returnedTreeNode = childTreeNode.FindTreeNode(xmlnode);
                        if (returnedTreeNode != null)
                        {
                            return (returnedTreeNode);
                        }
                    }
                }
            }
            return (null);
        }

        public void RefreshText()
        {
            string Text;
            // Partial nodes show only their identity; all others show the full UI name, using the
            // parent delimiter from the shared options.
            if (XmlWithSchemaDocument.IsPartialNode(XML))
                Text = XmlWithSchemaDocument.GetNodeUIIdentity(XML, Schema, true);
            else
                Text = document.GetNodeUINameInternal(XML, Schema, true, true, treeInfoHelper.parentEntryDelimiter);
            // The text is set only when it differs. BeginUpdate and EndUpdate around it keep the
            // TreeView from redrawing during the change, and the finally block runs EndUpdate even
            // if the assignment throws.
            if (this.Text != Text)
            {
                try
                {
                    if (TreeView != null)
                        TreeView.BeginUpdate();
                    this.Text = Text;
                }
                finally
                {
                    if (TreeView != null)
                        TreeView.EndUpdate();
                }
            }
        }

        public void SetBackColor()
        {
            // Lanlara:ColorInTree holds pairs separated by '|': a color written as R,G,B followed
            // by a VisibleIf condition. The first pair whose condition is empty or true sets the
            // color; for example, '255,0,0|cond|0,255,0|' gives red when cond holds and green
            // otherwise.
            string ColorInTree = document.GetSchemaAttributeInternal(Schema, "Lanlara:ColorInTree", null);
            // Resetting to the tree's color first clears a color whose condition no longer holds
            // when the method runs again.
            if (TreeView != null)
                this.BackColor = TreeView.BackColor;
            if (!string.IsNullOrEmpty(ColorInTree))
            {
                string[] stringArray = ColorInTree.Split('|');
                // The bound Length - 1 drops a trailing color with no condition slot after it.
                // Entries with fewer than three components are skipped, non-numeric components
                // make Convert.ToInt32 throw, and values outside 0 to 255 make Color.FromArgb
                // throw.
                for (int i = 0; i < stringArray.Length - 1; i = i + 2)
                {
                    string[] color = stringArray[i].Split(',');
                    if (color.Length >= 3)
                    {
                        Color treeNodeColor = Color.FromArgb(Convert.ToInt32(color[0]), Convert.ToInt32(color[1]), Convert.ToInt32(color[2]));
                        if (string.IsNullOrEmpty(stringArray[i + 1]) || XmlWithSchemaDocument.CheckVisibleIf(XML, Schema, stringArray[i + 1]))
                        {
                            BackColor = treeNodeColor;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the position of img in imageList by ordinal match, and -1 for no match or an
        /// empty name.
        /// </summary>
        public static int GetFromImageList(string img, List<string> imageList)
        {
            return string.IsNullOrEmpty(img) ? -1 : imageList.IndexOf(img);
        }

        public void SetTooltip(bool countFromXml=true)
        {
            // The tooltip is the schema annotation, plus an element count when the schema allows a
            // data grid view: the XML child count when countFromXml is true, otherwise the number
            // of child tree nodes built.
            StringBuilder tmpTooltip = new StringBuilder(XmlWithSchemaDocument.GetAnnotation(XML, Schema));
            if (XmlWithSchemaDocument.CanShowAsDataGrid(Schema))
            {
                tmpTooltip.Append("<br/><br/>");
                tmpTooltip.AppendFormat(Lanlara.Xml.Messages.Get("NumberOfElementsGUI"), countFromXml ? (XML.HasChildNodes ? XML.ChildNodes.Count : 0) : Nodes.Count);
            }

            ToolTipText = Lanlara.Xml.Text.WrapText(tmpTooltip.ToString(), 64, "<br/>");
        }

        public void Clear()
        {
            // Drops the references to the document, XML and schema; the node stays in the tree,
            // but methods that read them can't be used afterwards.
            document = null;
            if (nameElements != null) nameElements.Clear();
            XML = null;
            Schema = null;
        }

        public bool OnItemChanged(XmlNodeCM changedNode)
        {
            // Searches depth first: the first node whose name elements include changedNode
            // refreshes its text and ends the search with true, and false means no built node
            // depends on changedNode. Each child is cast to XmlTreeNode.
            if (nameElements != null && nameElements.Contains(changedNode))
            {
                RefreshText();
                return (true);
            }

            if (FirstNode != null)
            {
                foreach (XmlTreeNode node in Nodes)
                {
                    if (node.OnItemChanged(changedNode))
                    {
                        return (true);
                    }
                }
            }
            return (false);
        }

        /// <summary>
        /// Added records without an anchor reference may change the names of ancestors, so captions
        /// are recomputed upward until an ancestor whose schema has Lanlara:AnchorRef, which is
        /// itself not updated.
        /// </summary>
        public void OnItemAdded(XmlNodeCM addedNode)
        {
            if (XmlWithSchemaDocument.GetRecordAnchorRef(addedNode, true).IsEmpty())
            {
                // Reaching the root gives a null Parent and ends the walk; the cast needs every
                // ancestor to be an XmlTreeNode.
                for (XmlTreeNode curTreeNode = this; curTreeNode != null && !document.HasSchemaAttributeInternal(curTreeNode.Schema, "Lanlara:AnchorRef"); curTreeNode = (XmlTreeNode)curTreeNode.Parent)
                {
                    string Text = document.GetNodeUINameInternal(curTreeNode.XML, curTreeNode.Schema, true, treeInfoHelper.parentEntryDelimiter);
                    if (curTreeNode.Text != Text)
                    {
                        curTreeNode.Text = Text;
                    }
                    // The name element set is rebuilt as well, so that later OnItemChanged calls
                    // match the nodes the new name is built from.
                    curTreeNode.nameElements = XmlWithSchemaDocument.GetNodeUINameNodes(curTreeNode.XML, curTreeNode.Schema);
                }
            }

            // In the no-lines style the node now shows the icon for having children.
            if (treeInfoHelper.noLinesAndPlusSignStyle)
                StateImageIndex = 0;
        }

        public void OnItemRemoved(XmlNodeCM removedNode)
        {
            // The leaf state icon returns only once no built children remain.
            if (treeInfoHelper.noLinesAndPlusSignStyle && FirstNode == null)
                StateImageIndex = 2;
        }
    }
}
