/*
 * Implements an XML document on top of XmlNodeCM that holds a map from anchor values to nodes, a
 * string-interning NameTable, six node-change events and a per-schema-element cache of user
 * attributes, child elements and type flags. Trees arrive through the loaders, ImportNode or
 * CloneNode, and path queries then walk them by element name, following AnchorRef references into
 * the nodes that anchorsToNodes maps them to. Path parts starting with '|' select a child by the
 * text of its identity node, which GetIdentityNode finds through the Lanlara:Identity schema
 * attribute. Schema lookups read CachedSchemaInfo when UseCaching is on and go to
 * XmlSchemaElementUtils otherwise; the cache is filled when Schema is assigned or copied from
 * another document. GetEventArgs yields null when nothing would listen, and BeforeEvent and
 * AfterEvent do nothing for null, so the three are used as a sequence around a change.
 */
namespace Lanlara.Xml
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Schema;
    using Lanlara.XMl;

    public class XmlDocumentCM : XmlNodeCM
    {
        //  events' delegates subscriptions
        private XmlNodeChangedEventHandlerCM onNodeChanged;
        private XmlNodeChangedEventHandlerCM onNodeChanging;
        private XmlNodeChangedEventHandlerCM onNodeInserted;
        private XmlNodeChangedEventHandlerCM onNodeInserting;
        private XmlNodeChangedEventHandlerCM onNodeRemoved;
        private XmlNodeChangedEventHandlerCM onNodeRemoving;

        //  public events
        public event XmlNodeChangedEventHandlerCM NodeChanging
        {
            // Lock-free subscribe: Delegate.Combine builds a new invocation list from a snapshot
            // of the field, and CompareExchange installs it only if the field still holds that
            // snapshot; if another thread changed it in between, the loop retries with the fresh
            // value so no concurrent subscription is lost.
            add
            {
                XmlNodeChangedEventHandlerCM oldNodeChanging;
                XmlNodeChangedEventHandlerCM newNodeChanging;
                do
                {
                    oldNodeChanging = onNodeChanging;
                    newNodeChanging = (XmlNodeChangedEventHandlerCM)Delegate.Combine(oldNodeChanging, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeChanging, newNodeChanging, oldNodeChanging) != oldNodeChanging);
            }
            // Unsubscribe uses the same retry loop; Delegate.Remove drops the last occurrence of
            // value, returns the list unchanged when value is absent, and yields null once the
            // final handler is gone, which is what the null checks in GetEventArgs and BeforeEvent
            // test.
            remove
            {
                XmlNodeChangedEventHandlerCM oldNodeChanging;
                XmlNodeChangedEventHandlerCM newNodeChanging;
                do
                {
                    oldNodeChanging = onNodeChanging;
                    newNodeChanging = (XmlNodeChangedEventHandlerCM)Delegate.Remove(oldNodeChanging, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeChanging, newNodeChanging, oldNodeChanging) != oldNodeChanging);
            }
        }
        /// <summary>
        /// Same compare-and-swap accessors as NodeChanging, working on onNodeChanged; AfterEvent
        /// raises it for Change actions.
        /// </summary>
        public event XmlNodeChangedEventHandlerCM NodeChanged
        {
            add
            {
                XmlNodeChangedEventHandlerCM oldNodeChanged;
                XmlNodeChangedEventHandlerCM newNodeChanged;
                do
                {
                    oldNodeChanged = onNodeChanged;
                    newNodeChanged = (XmlNodeChangedEventHandlerCM)Delegate.Combine(oldNodeChanged, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeChanged, newNodeChanged, oldNodeChanged) != oldNodeChanged);
            }
            remove
            {
                XmlNodeChangedEventHandlerCM oldNodeChanged;
                XmlNodeChangedEventHandlerCM newNodeChanged;
                do
                {
                    oldNodeChanged = onNodeChanged;
                    newNodeChanged = (XmlNodeChangedEventHandlerCM)Delegate.Remove(oldNodeChanged, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeChanged, newNodeChanged, oldNodeChanged) != oldNodeChanged);
            }
        }
        /// <summary>
        /// Same compare-and-swap accessors on onNodeInserting; BeforeEvent raises it for Insert
        /// actions, and GetInsertEventArgsForLoad also checks it.
        /// </summary>
        public event XmlNodeChangedEventHandlerCM NodeInserting
        {
            add
            {
                XmlNodeChangedEventHandlerCM oldNodeInserting;
                XmlNodeChangedEventHandlerCM newNodeInserting;
                do
                {
                    oldNodeInserting = onNodeInserting;
                    newNodeInserting = (XmlNodeChangedEventHandlerCM)Delegate.Combine(oldNodeInserting, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeInserting, newNodeInserting, oldNodeInserting) != oldNodeInserting);
            }
            remove
            {
                XmlNodeChangedEventHandlerCM oldNodeInserting;
                XmlNodeChangedEventHandlerCM newNodeInserting;
                do
                {
                    oldNodeInserting = onNodeInserting;
                    newNodeInserting = (XmlNodeChangedEventHandlerCM)Delegate.Remove(oldNodeInserting, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeInserting, newNodeInserting, oldNodeInserting) != oldNodeInserting);
            }
        }
        /// <summary>
        /// Same compare-and-swap accessors on onNodeInserted; AfterEvent raises it for Insert
        /// actions.
        /// </summary>
        public event XmlNodeChangedEventHandlerCM NodeInserted
        {
            add
            {
                XmlNodeChangedEventHandlerCM oldNodeInserted;
                XmlNodeChangedEventHandlerCM newNodeInserted;
                do
                {
                    oldNodeInserted = onNodeInserted;
                    newNodeInserted = (XmlNodeChangedEventHandlerCM)Delegate.Combine(oldNodeInserted, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeInserted, newNodeInserted, oldNodeInserted) != oldNodeInserted);
            }
            remove
            {
                XmlNodeChangedEventHandlerCM oldNodeInserted;
                XmlNodeChangedEventHandlerCM newNodeInserted;
                do
                {
                    oldNodeInserted = onNodeInserted;
                    newNodeInserted = (XmlNodeChangedEventHandlerCM)Delegate.Remove(oldNodeInserted, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeInserted, newNodeInserted, oldNodeInserted) != oldNodeInserted);
            }
        }
        /// <summary>
        /// Same compare-and-swap accessors on onNodeRemoving; BeforeEvent raises it for Remove
        /// actions.
        /// </summary>
        public event XmlNodeChangedEventHandlerCM NodeRemoving
        {
            add
            {
                XmlNodeChangedEventHandlerCM oldNodeRemoving;
                XmlNodeChangedEventHandlerCM newNodeRemoving;
                do
                {
                    oldNodeRemoving = onNodeRemoving;
                    newNodeRemoving = (XmlNodeChangedEventHandlerCM)Delegate.Combine(oldNodeRemoving, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeRemoving, newNodeRemoving, oldNodeRemoving) != oldNodeRemoving);
            }
            remove
            {
                XmlNodeChangedEventHandlerCM oldNodeRemoving;
                XmlNodeChangedEventHandlerCM newNodeRemoving;
                do
                {
                    oldNodeRemoving = onNodeRemoving;
                    newNodeRemoving = (XmlNodeChangedEventHandlerCM)Delegate.Remove(oldNodeRemoving, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeRemoving, newNodeRemoving, oldNodeRemoving) != oldNodeRemoving);
            }
        }
        /// <summary>
        /// Same compare-and-swap accessors on onNodeRemoved; AfterEvent raises it for Remove
        /// actions.
        /// </summary>
        public event XmlNodeChangedEventHandlerCM NodeRemoved
        {
            add
            {
                XmlNodeChangedEventHandlerCM oldNodeRemoved;
                XmlNodeChangedEventHandlerCM newNodeRemoved;
                do
                {
                    oldNodeRemoved = onNodeRemoved;
                    newNodeRemoved = (XmlNodeChangedEventHandlerCM)Delegate.Combine(oldNodeRemoved, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeRemoved, newNodeRemoved, oldNodeRemoved) != oldNodeRemoved);
            }
            remove
            {
                XmlNodeChangedEventHandlerCM oldNodeRemoved;
                XmlNodeChangedEventHandlerCM newNodeRemoved;
                do
                {
                    oldNodeRemoved = onNodeRemoved;
                    newNodeRemoved = (XmlNodeChangedEventHandlerCM)Delegate.Remove(oldNodeRemoved, value);
                } while (System.Threading.Interlocked.CompareExchange(
                    ref onNodeRemoved, newNodeRemoved, oldNodeRemoved) != oldNodeRemoved);
            }
        }

        //  name table
        private readonly NameTable nameTable = new NameTable();

        //  anchors' dictionary
        public readonly Dictionary<CAnchor, XmlNodeCM> anchorsToNodes = new Dictionary<CAnchor, XmlNodeCM>(8192);

        //  cached schema info
        private CachedSchemaInfo cachedSchemaInfo = new CachedSchemaInfo();


        /// <summary>
        /// A document names itself as its own OwnerDocument and starts with an empty name, with
        /// events and schema caching both switched on; the anchor map and the schema cache start
        /// empty.
        /// </summary>
        public XmlDocumentCM()
        {
            name = "";
            OwnerDocument = this;
            NodeType = XmlNodeType.Document;
            FireEvents = true;
            UseCaching = true;
        }


        /// <summary>
        /// Element nodes are plain XmlNodeCM instances here, built with this document passed as
        /// owner.
        /// </summary>
        public XmlNodeCM CreateElement(string nameNode)
        {
            return new XmlNodeCM(nameNode, this);
        }

        /// <summary>
        /// The value starts as null; the given ownerElement is handed to the attribute constructor
        /// together with this document.
        /// </summary>
        public XmlAttributeCM CreateAttribute(string nameNode, XmlNodeCM ownerElement)
        {
            return new XmlAttributeCM(nameNode, null, this, ownerElement);
        }

        public XmlAttributeCM CreateAttribute(string nameNode, string value, XmlNodeCM ownerElement)
        {
            return new XmlAttributeCM(nameNode, value, this, ownerElement);
        }

        /// <summary>
        /// Overload with neither value nor owner element; both are passed as null.
        /// </summary>
        public XmlAttributeCM CreateAttribute(string nameNode)
        {
            return new XmlAttributeCM(nameNode, null, this, null);
        }

        ///<summary>Загрузка документа</summary>
        public override XmlNodeCM LoadXml(string xml)
        {
            // The node returned by base.LoadXml is appended as a child of the document, so
            // repeated calls add further top-level children instead of replacing the current one,
            // and DocumentElement keeps returning the first.
            return AppendChild(base.LoadXml(xml));
        }

        ///<summary>Загрузка документа из потока</summary>
        public void Load(Stream stream)
        {
            // Setting XmlResolver to null stops XmlTextReader from fetching external resources
            // such as a DTD or external entities; the node ReadNode returns is appended as in
            // LoadXml.
            using (XmlTextReader reader = new XmlTextReader(stream))
            {
                reader.XmlResolver = null;
                AppendChild(ReadNode(reader));
            }
        }

        /// <summary>
        /// Same as the stream overload but reads from a StringReader.
        /// </summary>
        public void Load(StringReader stringReader)
        {
            using (XmlTextReader reader = new XmlTextReader(stringReader))
            {
                reader.XmlResolver = null;
                AppendChild(ReadNode(reader));
            }
        }

        /// <summary>
        /// Same as the stream overload, with XmlTextReader opening the file named by fileName
        /// itself.
        /// </summary>
        public void Load(string fileName)
        {
            using (XmlTextReader reader = new XmlTextReader(fileName))
            {
                reader.XmlResolver = null;
                AppendChild(ReadNode(reader));
            }
        }

        /// <summary>
        /// Rehomes the given node in place rather than copying it: the same instance is returned
        /// with OwnerDocument switched to this document on the node and its attributes, and its
        /// ParentNode cleared.
        /// </summary>
        public XmlNodeCM ImportNode(XmlNodeCM node, bool deep)
        {
            node.OwnerDocument = this;
            if (node.HasAttributes)
            {
                foreach (XmlAttributeCM attribute in node.Attributes)
                {
                    attribute.OwnerDocument = this;
                }
            }
            node.ParentNode = null;
            // When deep is false, or the node has no children, descendants keep their old
            // OwnerDocument; if node is itself an XmlDocumentCM, HasChildNodes is the overridden
            // check that its document element has children.
            if (deep && node.HasChildNodes)
            {
                foreach (XmlNodeCM child in node.ChildNodes)
                {
                    ImportNode(child, true);
                    // The recursive call cleared child.ParentNode, as it does for every node it
                    // imports; this restores the link so only the top node ends up detached.
                    child.ParentNode = node;
                }
            }
            return node;
        }

        public override XmlElementCM CloneNode(bool deep)
        {
            // Keeps the current name; the two-argument overload does the work.
            return CloneNode(deep, name);
        }

        public override XmlElementCM CloneNode(bool deep, string newName)
        {
            // The copy starts from the constructor defaults (empty name, caching on) and takes
            // over NodeType, the raw value, the parent link and the FireEvents flag from this
            // document.
            XmlDocumentCM doc = new XmlDocumentCM
                {
                    NodeType = NodeType,
                    valueNode = valueNode,
                    ParentNode = ParentNode,
                    FireEvents = FireEvents
                };
            // Attributes are cloned with the new document passed in, so the copies are tied to it
            // rather than to this one.
            doc.attributes = attributes != null ? attributes.Clone(doc) : null;
            // HasChildNodes is the override, true only when the document element has children; a
            // document whose only child is empty is therefore copied without any children.
            if (deep && HasChildNodes)
            {
                doc.children = CloneChildren(doc);
            }
            // The anchor map is rebuilt by walking the cloned tree, so its entries point at the
            // copies and not at this document's nodes.
            doc.FillAnchorsToNodes();
            // A full clone gives the copy its own dictionaries, so rebuilding or clearing one
            // document's cache leaves the other's intact; the XmlSchemaElement objects themselves
            // are shared.
            doc.cachedSchemaInfo = cachedSchemaInfo != null ? cachedSchemaInfo.Clone(true) : null;
            return doc;
        }

        ///<summary>Закрытие документа</summary>
        public void Close()
        {
            // The anchor map, the cached schema entries and the schema reference are dropped
            // first, so none of them keep pointing into the tree being discarded.
            anchorsToNodes.Clear();
            if (cachedSchemaInfo != null)
            {
                cachedSchemaInfo.Clear();
            }
            documentSchema = null;
            // ChildNodes.Clear runs only when the overridden HasChildNodes is true, that is, when
            // the document element has children of its own.
            if (HasChildNodes)
            {
                ChildNodes.Clear();
            }
        }


        #region Internal
        /// <summary>
        /// Returns the NameTable's single instance for s, so equal strings from different callers
        /// become one object and can be compared by reference; NameTable makes no thread-safety
        /// promise, hence the Monitor around Add.
        /// </summary>
        internal string AddString(string s)
        {
            // lockTaken tells the finally block whether Enter actually acquired the lock, so Exit
            // is never called on a monitor this thread does not own, even if Enter fails part way.
            bool lockTaken = false;
            string interned;
            try
            {
                // Монитор (как в Glock'е): блокирует объект (только для Thread'ов) и не дает другим потокам выполнить код (как определенный [lock], так и везде до Monitor.Exit() )
                System.Threading.Monitor.Enter(nameTable, ref lockTaken);
                interned = nameTable.Add(s);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(nameTable);
                }
            }
            return interned;
        }

        /// <summary>
        /// Raises the before-change event that matches args.Action, with this document as sender;
        /// null args, as GetEventArgs returns when events are off or nobody listens, raises
        /// nothing.
        /// </summary>
        internal void BeforeEvent(XmlNodeChangedEventArgsCM args)
        {
            if (args != null)
            {
                switch (args.Action)
                {
                    case XmlNodeChangedAction.Insert:
                        if (onNodeInserting != null)
                        {
                            onNodeInserting(this, args);
                        }
                        break;
                    case XmlNodeChangedAction.Remove:
                        if (onNodeRemoving != null)
                        {
                            onNodeRemoving(this, args);
                        }
                        break;
                    case XmlNodeChangedAction.Change:
                        if (onNodeChanging != null)
                        {
                            onNodeChanging(this, args);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Counterpart of BeforeEvent for the after-change events; handing the same args object to
        /// both lets handlers see one set of values on either side of the change.
        /// </summary>
        internal void AfterEvent(XmlNodeChangedEventArgsCM args)
        {
            if (args != null)
            {
                switch (args.Action)
                {
                    case XmlNodeChangedAction.Insert:
                        if (onNodeInserted != null)
                        {
                            onNodeInserted(this, args);
                        }
                        break;
                    case XmlNodeChangedAction.Remove:
                        if (onNodeRemoved != null)
                        {
                            onNodeRemoved(this, args);
                        }
                        break;
                    case XmlNodeChangedAction.Change:
                        if (onNodeChanged != null)
                        {
                            onNodeChanged(this, args);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Builds args only when FireEvents is on and at least one of the two handlers for the
        /// action, before or after, is subscribed, so a change with no listeners allocates nothing.
        /// Example: with only NodeRemoved subscribed, a Remove gets args while an Insert gets null.
        /// </summary>
        internal XmlNodeChangedEventArgsCM GetEventArgs(XmlNodeCM node, XmlNodeCM oldParent, XmlNodeCM newParent,
            string oldValue, string newValue, XmlNodeChangedAction action)
        {
            if (!FireEvents)
            {
                return null;
            }
            switch (action)
            {
                case XmlNodeChangedAction.Insert:
                    if ((onNodeInserting == null) && (onNodeInserted == null))
                    {
                        return null;
                    }
                    break;
                case XmlNodeChangedAction.Remove:
                    if ((onNodeRemoving == null) && (onNodeRemoved == null))
                    {
                        return null;
                    }
                    break;
                case XmlNodeChangedAction.Change:
                    if ((onNodeChanging == null) && (onNodeChanged == null))
                    {
                        return null;
                    }
                    break;
            }
            return new XmlNodeChangedEventArgsCM(node, oldParent, newParent, oldValue, newValue, action);
        }

        /// <summary>
        /// Insert args for nodes added while loading: there is no old parent, and old and new value
        /// are both the node's current Value. Null comes back when neither insert handler is
        /// subscribed or FireEvents is off, the same rule GetEventArgs applies to Insert.
        /// </summary>
        internal XmlNodeChangedEventArgsCM GetInsertEventArgsForLoad(XmlNodeCM node, XmlNodeCM newParent)
        {
            if (!((onNodeInserting != null) || (onNodeInserted != null)) || !FireEvents)
            {
                return null;
            }
            string value = node.Value;
            return new XmlNodeChangedEventArgsCM(node, null, newParent, value, value, XmlNodeChangedAction.Insert);
        }
        #endregion

        #region Anchor work
        /// <summary>
        /// Resolves an anchor to its node through anchorsToNodes, giving null rather than throwing
        /// when the anchor is not registered.
        /// </summary>
        public XmlNodeCM GetDictionaryRecord(CAnchor anchor)
        {
            XmlNodeCM node;
            if (anchorsToNodes.TryGetValue(anchor, out node))
            {
                return node;
            }
            return null;
        }
        #endregion

        #region Path work
        /// <summary>
        /// Backslash and forward slash both separate parts, so a/b and a\b are the same path;
        /// leading, trailing or doubled separators produce empty parts, which the walk ignores.
        /// </summary>
        public XmlNodeCM GetNode(XmlNodeCM startNode, string path)
        {
            return GetNode(startNode, path.Split('\\', '/'));
        }

        /// <summary>
        /// Walks pathParts one at a time from startNode and returns the node reached, or null as
        /// soon as a step fails; a null pathParts returns startNode unchanged. A step is a part
        /// equal, case-sensitively, to the current node's name, which is skipped so a path may
        /// begin with the start node's own name; '..', which moves to the parent; an empty part,
        /// which is ignored; or a name matched case-insensitively against the current node's
        /// element children.
        /// </summary>
        public XmlNodeCM GetNode(XmlNodeCM startNode, string[] pathParts, bool resolveRefs = true)
        {
            XmlNodeCM result = startNode;

            if (pathParts != null)
            {
                foreach (string nodeName in pathParts)
                {
                    // Because this check comes first, a part that repeats the current node's name
                    // never descends. Example: from root, the path a/a finds root's child a on the
                    // first part, then stays on it for the second part instead of looking for an a
                    // inside a.
                    if (!result.Name.Equals(nodeName))
                    {
                        if (nodeName == "..")
                        {
                            // Climbing above the top ends the walk, and break leaves result null.
                            result = result.ParentNode;
                            if (result == null)
                            {
                                break;
                            }
                        }
                        else if (nodeName.Length > 0)
                        {
                            // A node carrying an AnchorRef stands in for the node that anchor
                            // names: with resolveRefs the children searched are those of the
                            // referenced node, and an anchor missing from anchorsToNodes leaves
                            // node null so the step fails.
                            CAnchor refAnchor = result.AnchorRef;
                            XmlNodeCM node;
                            if (refAnchor.IsEmpty())
                            {
                                node = result.FirstChild;
                            }
                            else
                            {
                                if (resolveRefs)
                                {
                                    node = GetDictionaryRecord(refAnchor);
                                    if (node != null)
                                    {
                                        node = node.FirstChild;
                                    }
                                }
                                else
                                {
                                    // With resolveRefs false the node's own children are searched
                                    // even though it carries a reference.
                                    node = result.FirstChild;
                                }
                            }
                            // Cleared before the scan so that an unmatched name ends the walk with
                            // null; only Element nodes count, and the first match in document
                            // order wins when siblings share a name.
                            result = null;
                            while (node != null)
                            {
                                if ((node.NodeType == XmlNodeType.Element) &&
                                    (String.Compare(node.Name, nodeName, StringComparison.OrdinalIgnoreCase) == 0))
                                {
                                    result = node;
                                    break;
                                }
                                node = node.NextSibling;
                            }
                            if (result == null)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// String form of the array overload, split on both kinds of slash.
        /// </summary>
        public List<XmlNodeCM> GetNodes(XmlNodeCM startNode, string path)
        {
            return GetNodes(startNode, path.Split('\\', '/'));
        }

        /// <summary>
        /// Uses the same walk as GetNode, always following references, then returns the node
        /// reached together with the run of directly following siblings whose name equals it
        /// exactly. The list is empty when pathParts is null or any step fails.
        /// </summary>
        public List<XmlNodeCM> GetNodes(XmlNodeCM startNode, string[] pathParts)
        {
            List<XmlNodeCM> result = new List<XmlNodeCM>();

            XmlNodeCM tempNode = startNode;

            if (pathParts != null)
            {
                foreach (string nodeName in pathParts)
                {
                    if (!tempNode.Name.Equals(nodeName))
                    {
                        if (nodeName == "..")
                        {
                            tempNode = tempNode.ParentNode;
                            if (tempNode == null)
                            {
                                break;
                            }
                        }
                        else if (nodeName.Length > 0)
                        {
                            CAnchor refAnchor = tempNode.AnchorRef;
                            // For a reference, the scan walks the children of the referenced node.
                            XmlNodeCM node = refAnchor.IsEmpty() ? tempNode.FirstChild : GetDictionaryRecord(refAnchor)?.FirstChild;
                            tempNode = null;
                            while (node != null)
                            {
                                if ((node.NodeType == XmlNodeType.Element) &&
                                    (String.Compare(node.Name, nodeName, StringComparison.OrdinalIgnoreCase) == 0))
                                {
                                    tempNode = node;
                                    break;
                                }
                                node = node.NextSibling;
                            }
                            if (tempNode == null)
                            {
                                break;
                            }
                        }
                    }
                }

                // Collects consecutive same-named siblings only: for children item, item, other,
                // item, a path ending in item yields the first two, since the scan stops at other.
                // This comparison is case-sensitive, unlike the case-insensitive match that found
                // the first node.
                while (tempNode != null)
                {
                    result.Add(tempNode);
                    if ((tempNode.NextSibling != null) && (tempNode.NextSibling.Name == tempNode.Name))
                    {
                        tempNode = tempNode.NextSibling;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Handles paths in which a part of the form |value selects, among a node's children, the
        /// one whose identity node text equals value; without any such part the whole path goes to
        /// GetNodes.
        /// </summary>
        public List<XmlNodeCM> GetNodesByPath(XmlNodeCM startingNode, string[] pathParts)
        {
            List<XmlNodeCM> result = new List<XmlNodeCM>();
            XmlNodeCM resNode;
            #region Enhanced Search by [IdentifyNode] value
            bool isEnhancedSearch = false;
            for (int i = 0; i < pathParts.Length; i++)
            {
                if (pathParts[i].Length > 0 && pathParts[i][0] == '|')
                {
                    isEnhancedSearch = true;
                    break;
                }
            }
            if (isEnhancedSearch)
            {
                // Each pass takes one plain segment and one selector: parts are gathered up to the
                // part just before a |value part, the gathered run is resolved with GetNode, the
                // children are matched by identity, and the index then skips the part before the
                // selector and the selector itself.
                int pathPartIndex = 0;
                resNode = startingNode;
                while (pathPartIndex < pathParts.Length)
                {
                    string srcFullPath = "";
                    // The break fires before the current part is appended, so the part just before
                    // a selector is not used as a name. With root, items, item, |42, name the
                    // segment is root\items, item is skipped, and any child of items whose
                    // identity text is 42 is chosen whatever its element name.
                    while (pathPartIndex < pathParts.Length)
                    {
                        if ((pathPartIndex < (pathParts.Length - 1)) && (pathParts[pathPartIndex + 1].Length > 0) && (pathParts[pathPartIndex + 1][0] == '|'))
                        {
                            break;
                        }
                        srcFullPath += pathParts[pathPartIndex] + '\\';
                        pathPartIndex++;
                    }
                    // A separator follows every gathered part, so the trailing one is trimmed; a
                    // segment with no parts becomes the empty path, which GetNode resolves to
                    // resNode itself.
                    srcFullPath = srcFullPath.TrimEnd('\\');

                    // Kept so that a final plain segment can be expanded with GetNodes from the
                    // same parent, giving same-named siblings rather than a single node.
                    XmlNodeCM curParentNode = resNode;
                    resNode = GetNode(resNode, srcFullPath);
                    if (resNode == null)
                    {
                        break;
                    }

                    // The text after the leading '|'; null when no selector follows this segment,
                    // and empty when the part is a bare '|'.
                    string enhParamValue = pathPartIndex + 1 < pathParts.Length ? pathParts[pathPartIndex + 1].Substring(1) : null;
                    if (!String.IsNullOrEmpty(enhParamValue))
                    {
                        XmlNodeCM identityNode = null;
                        CAnchor refAnchor = resNode.AnchorRef;
                        // For a referencing node the scan starts at the referenced node itself and
                        // runs along its siblings, whereas GetNode steps to the referenced node's
                        // first child.
                        XmlNodeCM tempNode = refAnchor.IsEmpty() ? resNode.FirstChild : GetDictionaryRecord(refAnchor);

                        while (tempNode != null)
                        {
                            // Each candidate's own schema element decides where its identity text
                            // lives; candidates without a resolvable identity node are passed
                            // over.
                            var valueNode = GetIdentityNode(tempNode, tempNode.SchemaNode);
                            if (valueNode != null && valueNode.InnerText == enhParamValue)
                            {
                                identityNode = tempNode;
                                break;
                            }
                            tempNode = tempNode.NextSibling;
                        }
                        // No match ends the search and leaves result as it stood, normally empty.
                        if (identityNode == null)
                        {
                            break;
                        }
                        resNode = identityNode;

                        // A selector that is the last part makes the matched node the single
                        // result. Example: items, item, |42 adds the child of items whose identity
                        // text is 42.
                        if (pathPartIndex + 2 >= pathParts.Length)
                        {
                            result.Add(resNode);
                        }
                    }
                    else if (pathPartIndex + 2 >= pathParts.Length)
                    {
                        // A trailing plain segment replaces the result with that segment's nodes
                        // from the previous match, so with root, items, item, |42, name the list
                        // holds the matched child's name element plus any same-named siblings
                        // right after it.
                        result = GetNodes(curParentNode, srcFullPath);
                    }
                    // Skips the part before the selector and the selector; when the segment ran to
                    // the end, this moves past it and the outer loop stops.
                    pathPartIndex += 2;
                }
            }
            else
            {
                result = GetNodes(startingNode, pathParts);
            }
            #endregion
            return result;
        }

        /// <summary>
        /// Single-node counterpart of GetNodesByPath: it walks the same segments and selectors but
        /// ends on the node reached, returns null when a segment fails or a selector finds no
        /// match, and resolves a trailing plain segment with GetNode, so only the first same-named
        /// node comes back.
        /// </summary>
        public XmlNodeCM GetNodeByPath(XmlNodeCM startingNode, string[] path)
        {
            XmlNodeCM resNode;
            #region Enhanced Search by [IdentifyNode] value
            bool isEnhancedSearch = false;
            for (int i = 0; i < path.Length; i++)
            {
                if (path[i].Length > 0 && path[i][0] == '|')
                {
                    isEnhancedSearch = true;
                    break;
                }
            }
            if (isEnhancedSearch)
            {
                int pathPartIndex = 0;
                resNode = startingNode;
                while (pathPartIndex < path.Length)
                {
                    System.Text.StringBuilder fullPath = new System.Text.StringBuilder();
                    while (pathPartIndex < path.Length)
                    {
                        // As in GetNodesByPath, the part just before a selector is not appended
                        // and is later skipped along with the selector.
                        if ((pathPartIndex < (path.Length - 1)) && (path[pathPartIndex + 1].Length > 0) && (path[pathPartIndex + 1][0] == '|'))
                        {
                            break;
                        }
                        fullPath.Append(path[pathPartIndex] + '\\');
                        pathPartIndex++;
                    }

                    resNode = GetNode(resNode, fullPath.ToString().TrimEnd('\\'));
                    if (resNode == null)
                    {
                        break;
                    }

                    // A bare '|' gives an empty value, in which case the segment's node is kept
                    // without selecting among its children.
                    string enhParamValue = pathPartIndex + 1 < path.Length ? path[pathPartIndex + 1].Substring(1) : null;
                    if (!String.IsNullOrEmpty(enhParamValue))
                    {
                        XmlNodeCM identityNode = null;
                        CAnchor refAnchor = resNode.AnchorRef;
                        // A referencing node's scan starts at the referenced node itself, as in
                        // GetNodesByPath.
                        XmlNodeCM tempNode = refAnchor.IsEmpty() ? resNode.FirstChild : GetDictionaryRecord(refAnchor);
                        while (tempNode != null)
                        {
                            var valueNode = GetIdentityNode(tempNode, tempNode.SchemaNode);
                            if (valueNode != null && valueNode.InnerText == enhParamValue)
                            {
                                identityNode = tempNode;
                                break;
                            }
                            tempNode = tempNode.NextSibling;
                        }
                        if (identityNode == null)
                        {
                            // Where GetNodesByPath breaks and keeps its list, a failed selector
                            // returns null here at once.
                            return null;
                        }
                        resNode = identityNode;
                    }
                    pathPartIndex += 2;
                }
            }
            else
            {
                resNode = GetNode(startingNode, path);
            }
            #endregion
            return resNode;
        }

        /// <summary>
        /// Searches below node for the first node named nodeName, compared case-insensitively and
        /// regardless of node type. All direct children are checked before going deeper, then each
        /// child is searched in turn, depth first; a child carrying an AnchorRef is searched
        /// through the referenced node instead of its own children. Example: if node has children
        /// b, holding x, and x, the direct child x is returned.
        /// </summary>
        public XmlNodeCM GetChildByName(XmlNodeCM node, string nodeName)
        {
            if (node != null)
            {
                if (node.HasChildNodes)
                {
                    foreach (XmlNodeCM child in node.ChildNodes)
                    {
                        if (String.Compare(child.Name, nodeName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return child;
                        }
                    }
                    foreach (XmlNodeCM child in node.ChildNodes)
                    {
                        // A missing referenced node gives dictNode null, and the recursive call
                        // returns null for it, so the search moves on to the next child.
                        var refAnchor = child.AnchorRef;
                        if (!refAnchor.IsEmpty())
                        {
                            //  anchors' dictionary has the agent with anchor
                            var dictNode = GetDictionaryRecord(refAnchor);
                            XmlNodeCM byRefChild = GetChildByName(dictNode, nodeName);
                            if (byRefChild != null)
                            {
                                return byRefChild;
                            }
                        }
                        else
                        {
                            var res = GetChildByName(child, nodeName);
                            if (res != null)
                            {
                                return res;
                            }
                        }
                    }
                }
                else
                {
                    // A node with no children of its own may still reach some through its
                    // reference; an unregistered anchor gives null.
                    var refAnchor = node.AnchorRef;
                    if (!refAnchor.IsEmpty())
                    {
                        //  anchors' dictionary has the agent with anchor
                        var dictNode = GetDictionaryRecord(refAnchor);
                        if (dictNode == null)
                        {
                            return null;
                        }
                        return GetChildByName(dictNode, nodeName);
                    }
                }
            }
            return null;
        }
        #endregion

        #region Schema work
        /// <summary>
        /// The schema attribute Lanlara:Identity holds a path, relative to the node, to the node
        /// whose text identifies it. When the attribute is absent and the schema marks the node as
        /// a reference, the Identity path of the referenced node's schema is used on that node.
        /// </summary>
        public XmlNodeCM GetIdentityNode(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            // Null comes back when the schema carries neither attribute, when the referenced node
            // is missing or has no schema element, or when the Identity path does not resolve.
            XmlNodeCM identityNode = null;
            var identityAttr = GetSchemaAttributeInternal(nodeSchema, "Lanlara:Identity", null);
            if (!string.IsNullOrEmpty(identityAttr))
            {
                // The Identity value is a slash- or backslash-separated path walked by GetNode
                // from node, so it may start with node's own name or use .. to climb.
                identityNode = GetNode(node, identityAttr);
            }
            else if (GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef", null) != null)
            {
                // Reaching here means Lanlara:AnchorRef is present with any value, even an empty
                // one, because only a null result counts as absent.
                CAnchor refAnchor = node.AnchorRef;
                var newNode = GetDictionaryRecord(refAnchor);
                if (newNode != null)
                {
                    XmlSchemaElement newNodeSchema = newNode.SchemaNode;
                    if (newNodeSchema != null)
                    {
                        var newIdentityAttr = GetSchemaAttributeInternal(newNodeSchema, "Lanlara:Identity", null);
                        if (!string.IsNullOrEmpty(newIdentityAttr))
                        {
                            identityNode = GetNode(newNode, newIdentityAttr);
                        }
                    }
                }
            }
            return identityNode;
        }

        /// <summary>
        /// The default is used only when the lookup yields null; a cached empty string is returned
        /// as it is.
        /// </summary>
        public string GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, string defaultValue)
        {
            string s = GetSchemaAttributeInternal(schemaElement, attrName);
            if (s != null)
            {
                return s;
            }
            return defaultValue;
        }

        /// <summary>
        /// Only the text true, in any letter case, gives true; any other present value, such as 1
        /// or yes, gives false rather than the default.
        /// </summary>
        public bool GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, bool defaultValue)
        {
            string s = GetSchemaAttributeInternal(schemaElement, attrName);
            if (s != null)
            {
                return s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            return defaultValue;
        }

        /// <summary>
        /// With caching on, only what CachedSchemaInfo gathered is consulted, so an attribute never
        /// cached, or a schema element outside the cache, yields null without reading the schema;
        /// with caching off the attribute is read from the schema element on every call. A null
        /// schemaElement yields null either way.
        /// </summary>
        public string GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName)
        {
            if (schemaElement != null)
            {
                if (UseCaching)
                {
                    // Cache keys were interned through the document's NameTable, but the
                    // dictionary compares strings by value, so any equal string finds the entry.
                    var schemaInfo = cachedSchemaInfo.Get(schemaElement);
                    string res;
                    if ((schemaInfo != null) && schemaInfo.schemaToAttributes.TryGetValue(attrName, out res))
                    {
                        return res;
                    }
                }
                else
                {
                    return XmlSchemaElementUtils.GetUserAttribute(schemaElement, attrName);
                }
            }
            return null;
        }

        /// <summary>
        /// A cached entry whose value is null counts as absent, the same as a missing key.
        /// </summary>
        public bool HasSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName)
        {
            if (schemaElement != null)
            {
                if (UseCaching)
                {
                    var schemaInfo = cachedSchemaInfo.Get(schemaElement);
                    string res;
                    return (schemaInfo != null) && schemaInfo.schemaToAttributes.TryGetValue(attrName, out res) && (res != null);
                }
                else
                {
                    return XmlSchemaElementUtils.GetUserAttribute(schemaElement, attrName) != null;
                }
            }
            return false;
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Adds to list the AnchorRef of every element below node, following references: an element
        /// that references another node is not descended into, and the walk continues in the
        /// referenced node instead. A fresh visited set per call means each referenced node is
        /// walked at most once, which also stops reference cycles.
        /// </summary>
        public void GetAnchorsReferencedFrom(XmlNodeCM node, UniqueList<CAnchor> list)
        {
            GetAnchorsReferencedFrom(node, list, new HashSet<CAnchor>());
        }

        private void GetAnchorsReferencedFrom(XmlNodeCM node, UniqueList<CAnchor> list, HashSet<CAnchor> visited)
        {
            if (node != null)
            {
                XmlNodeCM child = node.FirstChild;
                while (child != null)
                {
                    // Only element children are examined; text, comments and other node types are
                    // skipped together with anything beneath them.
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        CAnchor childAnchor = child.AnchorRef;
                        if (!childAnchor.IsEmpty())
                        {
                            list.Add(childAnchor);
                        }
                        // The same AnchorRef is read again to decide where the walk continues.
                        CAnchor refAnchor = child.AnchorRef;
                        if (!refAnchor.IsEmpty())
                        {
                            XmlNodeCM dictChild = GetDictionaryRecord(refAnchor);
                            // visited.Add returns false for an anchor already followed, so a node
                            // referenced from several places, or a loop of references, is walked
                            // once; an unregistered anchor is still added to list but not
                            // followed.
                            if ((dictChild != null) && visited.Add(refAnchor))
                            {
                                GetAnchorsReferencedFrom(dictChild, list, visited);
                            }
                        }
                        else
                        {
                            GetAnchorsReferencedFrom(child, list, visited);
                        }
                    }
                    child = child.NextSibling;
                }
            }
        }

        /// <summary>
        /// Rebuilds anchorsToNodes from scratch over the tree under DocumentElement; nodes outside
        /// that element are not registered.
        /// </summary>
        private void FillAnchorsToNodes()
        {
            anchorsToNodes.Clear();
            if (DocumentElement != null)
            {
                FillAnchorsToNodesHelper(DocumentElement);
            }
        }

        /// <summary>
        /// Visits nodes in document order, registering each node with a non-empty Anchor; when two
        /// nodes share an anchor, the one visited later overwrites the earlier entry. Each child is
        /// written here and again as the node of its own recursive call, which stores the same
        /// pair.
        /// </summary>
        private void FillAnchorsToNodesHelper(XmlNodeCM node)
        {
            CAnchor anchor = node.Anchor;
            if (!anchor.IsEmpty())
            {
                anchorsToNodes[node.Anchor] = node;
            }
            XmlNodeCM child = node.FirstChild;
            while (child != null)
            {
                if (!child.Anchor.IsEmpty())
                {
                    anchorsToNodes[child.Anchor] = child;
                }
                FillAnchorsToNodesHelper(child);
                child = child.NextSibling;
            }
        }

        /// <summary>
        /// Returns the number of cached schema elements paired with the total of cached attribute
        /// entries across them, or zero and zero when there is no cache.
        /// </summary>
        public Pair<int, int> GetSchemaToAttributesCount()
        {
            if (cachedSchemaInfo == null)
            {
                return new Pair<int, int>(0, 0);
            }
            return cachedSchemaInfo.GetSchemaToAttributesCount();
        }

        /// <summary>
        /// Same pairing for children: the number of cached schema elements and the total of their
        /// child-name entries.
        /// </summary>
        public Pair<int, int> GetSchemaToChildrenCount()
        {
            if (cachedSchemaInfo == null)
            {
                return new Pair<int, int>(0, 0);
            }
            return cachedSchemaInfo.GetSchemaToChildrenCount();
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Replaces this document's cache with an independent copy of doc's; a null cache on doc
        /// leaves this document with none. Setting Schema afterwards with caching on rebuilds the
        /// cache and discards the copy.
        /// </summary>
        public void CopySchemaCaches(XmlDocumentCM doc)
        {
            cachedSchemaInfo = doc.cachedSchemaInfo != null ? doc.cachedSchemaInfo.Clone(true) : null;
        }

        /// <summary>
        /// With caching on, a cache hit returns the cached dictionary itself, so changes made to it
        /// are seen by every later lookup; a miss builds a new dictionary from the schema unless
        /// onlyInternal is set, in which case it returns null. With caching off a new dictionary is
        /// built on each call.
        /// </summary>
        public ConcurrentDictionary<string, XmlSchemaElement> GetSchemaChildrenDictionaryInternal(XmlSchemaElement element, bool onlyInternal = false)
        {
            if (UseCaching)
            {
                CachedSchemaElementInfo info = cachedSchemaInfo.Get(element);
                if (info != null)
                {
                    return info.schemaToChildren;
                }
                if (!onlyInternal)
                {
                    var schemaChildren = XmlSchemaElementUtils.GetSchemaChildrenDictionary(element);
                    return schemaChildren == null ? null : new ConcurrentDictionary<string, XmlSchemaElement>(schemaChildren);
                }
            }
            else
            {
                var schemaChildren = XmlSchemaElementUtils.GetSchemaChildrenDictionary(element);
                return schemaChildren == null ? null : new ConcurrentDictionary<string, XmlSchemaElement>(schemaChildren);
            }
            return null;
        }

        /// <summary>
        /// Cached lookups key children by Name, or by the referenced name for ref elements, while
        /// the uncached scan compares only item.Name; with caching on, a schema element missing
        /// from the cache yields null without any scan.
        /// </summary>
        public XmlSchemaElement GetImmediateSchemaChildByNameInternal(XmlSchemaElement schema, string nm)
        {
            if (UseCaching)
            {
                if (schema != null)
                {
                    CachedSchemaElementInfo info = cachedSchemaInfo.Get(schema);
                    XmlSchemaElement element;
                    if ((info != null) && (info.schemaToChildren.TryGetValue(nm, out element)))
                    {
                        return element;
                    }
                }
            }
            else
            {
                var xmlSchemaObjectCollection = XmlSchemaElementUtils.GetSchemaChildren(schema);
                if (xmlSchemaObjectCollection != null)
                {
                    foreach (XmlSchemaElement item in xmlSchemaObjectCollection)
                    {
                        if (item.Name == nm)
                        {
                            return item;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a slash- or backslash-separated path of child names below parent, with ..
        /// moving to the schema parent. A name not found among the current children is skipped and
        /// the walk carries on from the same place, so the result is the last part that matched.
        /// Example: for a/x/b where a has no child x, the walk takes a, ignores x, then looks for b
        /// under a.
        /// </summary>
        public XmlSchemaElement GetSchemaChildInternal(XmlSchemaElement parent, string childPath)
        {
            int i = 0;
            XmlSchemaElement resNode = null;
            if ((parent != null) && (childPath != null))
            {
                var children = GetSchemaChildrenDictionaryInternal(parent);
                string[] parts = childPath.Split('\\', '/');

                for (; i < parts.Length; i++)
                {
                    if (parts[i] == "..")
                    {
                        // .. changes where later names are looked up but leaves resNode alone, so
                        // a path ending in .. returns the last element matched by name.
                        parent = XmlSchemaElementUtils.GetSchemaParent(parent);
                        children = GetSchemaChildrenDictionaryInternal(parent);
                    }
                    else
                    {
                        XmlSchemaElement schemaElement;
                        if ((children != null) && (children.TryGetValue(parts[i], out schemaElement)))
                        {
                            children = GetSchemaChildrenDictionaryInternal(schemaElement);
                            resNode = schemaElement;
                        }
                    }
                }
            }
            return resNode;
        }

        /// <summary>
        /// A cache hit returns the flag computed when the cache was built; a miss, or caching off,
        /// computes it from the schema element.
        /// </summary>
        public bool IsEnumInternal(XmlSchemaElement schemaElement)
        {
            if (schemaElement != null)
            {
                if (UseCaching)
                {
                    CachedSchemaElementInfo info = cachedSchemaInfo.Get(schemaElement);
                    if (info != null)
                    {
                        return info.isEnum;
                    }
                }
                return XmlSchemaElementUtils.IsEnum(schemaElement);
            }
            return false;
        }

        /// <summary>
        /// Same pattern for the recursion flag: cached value on a hit, computed from the schema
        /// element otherwise.
        /// </summary>
        public bool CheckRecurseElementTypeInternal(XmlSchemaElement schemaElement)
        {
            if (schemaElement != null)
            {
                if (UseCaching)
                {
                    var schemaInfo = cachedSchemaInfo.Get(schemaElement);
                    if (schemaInfo != null)
                    {
                        return schemaInfo.isRecursed;
                    }
                }
                return XmlSchemaElementUtils.CheckRecurseElementType(schemaElement);
            }
            return false;
        }
        #endregion

        #region Internal Properties
        public NameTable NameTable
        {
            get
            {
                return nameTable;
            }
        }
        /// <summary>
        /// The document's first child, read through base.HasChildNodes because the override below
        /// also demands that this child have children; null for a document with no children.
        /// </summary>
        public XmlNodeCM DocumentElement
        {
            get
            {
                if (!base.HasChildNodes)
                {
                    return null;
                }
                return ChildNodes[0];
            }
        }

        /// <summary>
        /// True only when the document element exists and has children itself, so a document
        /// holding a single empty element reports no child nodes; CloneNode and Close on a document
        /// act on this check.
        /// </summary>
        public override bool HasChildNodes
        {
            get { return base.HasChildNodes && ChildNodes[0].HasChildNodes; }
        }

        public bool PreserveWhitespace { get; set; }
        /// <summary>
        /// When false, GetEventArgs and GetInsertEventArgsForLoad return null, so no change event
        /// reaches subscribers.
        /// </summary>
        public bool FireEvents { get; set; }
        /// <summary>
        /// Switches schema lookups between CachedSchemaInfo and direct reads through
        /// XmlSchemaElementUtils; turning it on after Schema was set does not build the cache,
        /// since only the Schema setter calls Init.
        /// </summary>
        public bool UseCaching { get; set; }

        //  base document schema
        private XmlSchema documentSchema;
        public XmlSchema Schema
        {
            get
            {
                return documentSchema;
            }
            // Assigning a schema with caching on creates the cache if it is null and rebuilds it
            // from the new schema, dropping every entry of the old one; assigning null leaves an
            // empty cache. With caching off the cache is left as it is.
            set
            {
                documentSchema = value;
                if (UseCaching)
                {
                    if (cachedSchemaInfo == null)
                    {
                        cachedSchemaInfo = new CachedSchemaInfo();
                    }
                    cachedSchemaInfo.Init(documentSchema, nameTable);
                }
            }
        }
        #endregion


        #region CachedSchemaElementInfo
        /// <summary>
        /// Facts gathered per schema element when the cache is built: whether it is an enumeration,
        /// whether its type recurses, its user attributes by qualified name, and its child elements
        /// by name.
        /// </summary>
        public class CachedSchemaElementInfo
        {
            public bool isEnum;
            public bool isRecursed;

            public ConcurrentDictionary<string, string> schemaToAttributes;
            public ConcurrentDictionary<string, XmlSchemaElement> schemaToChildren;

            /// <summary>
            /// A full clone copies both dictionaries so the clone can change independently, though
            /// the XmlSchemaElement values are still the same objects; otherwise the clone shares
            /// the dictionaries with this instance.
            /// </summary>
            public CachedSchemaElementInfo Clone(bool fullClone)
            {
                CachedSchemaElementInfo clone = new CachedSchemaElementInfo
                    {
                        isEnum = isEnum,
                        isRecursed = isRecursed,
                        schemaToAttributes = fullClone && (schemaToAttributes != null) ? new ConcurrentDictionary<string, string>(schemaToAttributes) : schemaToAttributes,
                        schemaToChildren = fullClone && (schemaToChildren != null) ? new ConcurrentDictionary<string, XmlSchemaElement>(schemaToChildren) : schemaToChildren
                    };
                return clone;
            }
        }
        #endregion

        #region CachedSchemaInfo
        /// <summary>
        /// Maps each schema element reachable from the schema's top-level elements to its
        /// CachedSchemaElementInfo; Get returns nothing until Init or a full Clone has filled it.
        /// </summary>
        public class CachedSchemaInfo
        {
            /// <summary>
            /// Null until Init, or a full Clone of an initialized cache, creates it; Get treats
            /// null as an empty cache.
            /// </summary>
            private ConcurrentDictionary<XmlSchemaElement, CachedSchemaElementInfo> cachedSchemaInfo;
            /// <summary>
            /// The document's NameTable, used to intern child and attribute keys; a cache made by
            /// Clone has none until Init is called, and until then keys are stored as given.
            /// </summary>
            private NameTable nameTable;
            /// <summary>
            /// Reuses the dictionary when it exists, clearing it first, so rebuilding for a new
            /// schema leaves no entries from the old one. XmlSchema.Elements is filled only once
            /// the schema has been compiled, so an uncompiled schema produces an empty cache.
            /// </summary>
            public void Init(XmlSchema documentSchema, NameTable nTable)
            {
                if (cachedSchemaInfo == null)
                {
                    cachedSchemaInfo = new ConcurrentDictionary<XmlSchemaElement, CachedSchemaElementInfo>();
                }
                else
                {
                    Clear();
                }

                nameTable = nTable;

                if (documentSchema != null)
                {
                    foreach (XmlSchemaElement element in documentSchema.Elements.Values)
                    {
                        // The helper must add the element before InitSchemaToAttributes runs,
                        // because filling attributes reads the element's entry and expects it to
                        // exist; this second attribute pass adds nothing new since existing keys
                        // are kept.
                        InitSchemaToChildrenHelper(element);
                        InitSchemaToAttributes(element);
                    }
                }
            }

            public CachedSchemaElementInfo Get(XmlSchemaElement schemaElement)
            {
                CachedSchemaElementInfo info;
                if ((cachedSchemaInfo != null) && (cachedSchemaInfo.TryGetValue(schemaElement, out info)))
                {
                    return info;
                }
                return null;
            }

            public void Clear()
            {
                if (cachedSchemaInfo != null)
                {
                    cachedSchemaInfo.Clear();
                }
            }

            /// <summary>
            /// With fullClone each element's info is cloned into a new dictionary, and a source
            /// never initialized gives a clone whose Get returns null. Without it the dictionary
            /// itself is shared, so Clear or Init on either object empties both.
            /// </summary>
            public CachedSchemaInfo Clone(bool fullClone)
            {
                CachedSchemaInfo clone = new CachedSchemaInfo();
                if (fullClone)
                {
                    if (cachedSchemaInfo != null)
                    {
                        clone.cachedSchemaInfo = new ConcurrentDictionary<XmlSchemaElement, CachedSchemaElementInfo>();
                        CachedSchemaElementInfo element;
                        foreach (var pair in cachedSchemaInfo)
                        {
                            element = pair.Value.Clone(true);
                            clone.Add(pair.Key, element);
                        }
                    }
                }
                else
                {
                    clone.cachedSchemaInfo = cachedSchemaInfo;
                }
                return clone;
            }

            /// <summary>
            /// First value is the number of cached schema elements, second the sum of their
            /// attribute entries.
            /// </summary>
            public Pair<int, int> GetSchemaToAttributesCount()
            {
                int count = 0;
                if (cachedSchemaInfo != null)
                {
                    foreach (var pair in cachedSchemaInfo)
                    {
                        count += pair.Value.schemaToAttributes.Count;
                    }
                }
                return new Pair<int, int>(cachedSchemaInfo != null ? cachedSchemaInfo.Count : 0, count);
            }

            public Pair<int, int> GetSchemaToChildrenCount()
            {
                int count = 0;
                if (cachedSchemaInfo != null)
                {
                    foreach (var pair in cachedSchemaInfo)
                    {
                        count += pair.Value.schemaToChildren.Count;
                    }
                }
                return new Pair<int, int>(cachedSchemaInfo != null ? cachedSchemaInfo.Count : 0, count);
            }

            /// <summary>
            /// TryAdd keeps the entry already present, so a duplicate schema element is ignored.
            /// </summary>
            private void Add(XmlSchemaElement schemaElement, CachedSchemaElementInfo schemaElementInfo)
            {
                if (cachedSchemaInfo != null)
                {
                    cachedSchemaInfo.TryAdd(schemaElement, schemaElementInfo);
                }
            }

            /// <summary>
            /// Caches schemaElement and, depth first, every child it can reach. Children are keyed
            /// by Name, or by the referenced name when the child is a ref, interned through
            /// nameTable. A child whose type recurses is cached with its own children dictionary
            /// but not descended into, which keeps a self-referencing type from recursing without
            /// end.
            /// </summary>
            private void InitSchemaToChildrenHelper(XmlSchemaElement schemaElement)
            {
                CachedSchemaElementInfo element = new CachedSchemaElementInfo
                    {
                        isEnum = XmlSchemaElementUtils.IsEnum(schemaElement),
                        isRecursed = XmlSchemaElementUtils.CheckRecurseElementType(schemaElement),
                        schemaToChildren = new ConcurrentDictionary<string, XmlSchemaElement>(),
                        schemaToAttributes = new ConcurrentDictionary<string, string>()
                    };
                // If the element was cached before, TryAdd keeps the earlier entry, and the
                // attribute filling below goes to that entry.
                cachedSchemaInfo.TryAdd(schemaElement, element);

                InitSchemaToAttributes(schemaElement);

                var children = XmlSchemaElementUtils.GetSchemaChildren(schemaElement);
                if (children != null)
                {
                    foreach (XmlSchemaElement child in children)
                    {
                        var recursed = XmlSchemaElementUtils.CheckRecurseElementType(child);
                        var key = child.Name ?? child.RefName.Name;
                        // Two children with the same key leave the later one in the dictionary.
                        element.schemaToChildren[nameTable != null ? nameTable.Add(key) : key] = child;
                        if (!recursed)
                        {
                            InitSchemaToChildrenHelper(child);
                        }
                        else
                        {
                            // Built directly from the schema's children dictionary instead of by
                            // recursion, so these children get no entries of their own from this
                            // call.
                            CachedSchemaElementInfo recursedElement = new CachedSchemaElementInfo
                                {
                                    isEnum = XmlSchemaElementUtils.IsEnum(child),
                                    isRecursed = true,
                                    schemaToChildren = new ConcurrentDictionary<string, XmlSchemaElement>(XmlSchemaElementUtils.GetSchemaChildrenDictionary(child)),
                                    schemaToAttributes = new ConcurrentDictionary<string, string>()
                                };
                            cachedSchemaInfo.TryAdd(child, recursedElement);
                            InitSchemaToAttributes(child);
                        }
                    }
                }
            }


            /// <summary>
            /// Caches the element's own extra attributes. Attributes that the complex type pulls in
            /// by ref are cached under every namespace prefix of the schema root. For example, with
            /// prefixes xs and Lanlara, a ref to Identity is stored as xs:Identity and
            /// Lanlara:Identity.
            /// </summary>
            private void InitSchemaToAttributes(XmlSchemaElement schemaElement)
            {
                // UnhandledAttributes holds attributes on the schema element that lie outside the
                // XML Schema namespace, such as Lanlara:Identity; each is cached under its
                // prefixed name as written.
                if (schemaElement.UnhandledAttributes != null)
                {
                    for (int i = 0; i < schemaElement.UnhandledAttributes.Length; i++)
                    {
                        XmlAttribute schemaAttribute = schemaElement.UnhandledAttributes[i];
                        GetSchemaAttributeInternalFill(schemaElement, schemaAttribute.Name);
                    }
                }

                XmlSchemaComplexType ct = XmlSchemaElementUtils.CheckSchemaComplexType(schemaElement);
                if (ct != null)
                {
                    XmlSchema schema = null;
                    XmlQualifiedName[] namespaces = null;
                    // AttributeUses is filled by schema compilation and includes attributes the
                    // type gets through ref; only those with a RefName are handled here.
                    if (ct.AttributeUses.Count > 0)
                    {
                        foreach (DictionaryEntry pair in ct.AttributeUses)
                        {
                            XmlSchemaAttribute xa = pair.Value as XmlSchemaAttribute;
                            if ((xa != null) && (!xa.RefName.IsEmpty))
                            {
                                // The schema root and its prefix list are fetched once, on the
                                // first referenced attribute, and reused for the rest.
                                if (schema == null)
                                {
                                    schema = XmlSchemaElementUtils.GetSchemaRoot(schemaElement);
                                    namespaces = schema.Namespaces.ToArray();
                                }
                                for (int i = 0; i < namespaces.Length; i++)
                                {
                                    // One key per declared prefix, whether or not that prefix maps
                                    // to the attribute's namespace; GetUserAttribute is then asked
                                    // for each of these names.
                                    string attrName = string.Format("{0}:{1}", namespaces[i].Name, xa.RefName.Name);
                                    GetSchemaAttributeInternalFill(schemaElement, attrName);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Expects the element's entry to exist already, as the entry is read without a null
            /// check. The key is interned, and an existing key is left alone, so the first value
            /// stored for a name stays, a null one included.
            /// </summary>
            private void GetSchemaAttributeInternalFill(XmlSchemaElement schemaElement, string attrName)
            {
                CachedSchemaElementInfo info;
                string attrValue;
                if (schemaElement != null)
                {
                    cachedSchemaInfo.TryGetValue(schemaElement, out info);
                    var key = nameTable != null ? nameTable.Add(attrName) : attrName;
                    if (!info.schemaToAttributes.TryGetValue(key, out attrValue))
                    {
                        // GetOrAdd calls the factory only while the key is absent, reading the
                        // attribute value from the schema element by its full name.
                        info.schemaToAttributes.GetOrAdd(key, (s) => XmlSchemaElementUtils.GetUserAttribute(schemaElement, attrName));
                    }
                }
            }
        }
        #endregion

        #region XmlNodeChangedEventArgsCM
        /// <summary>
        /// Describes one node change: the node, its parent before and after, its value before and
        /// after, and the action; values are set only by the constructor.
        /// </summary>
        public class XmlNodeChangedEventArgsCM : EventArgs
        {
            public XmlNodeChangedEventArgsCM(XmlNodeCM node, XmlNodeCM oldParent, XmlNodeCM newParent, string oldValue,
                string newValue, XmlNodeChangedAction action)
            {
                Node = node;
                OldParent = oldParent;
                NewParent = newParent;
                Action = action;
                OldValue = oldValue;
                NewValue = newValue;
            }

            public XmlNodeChangedAction Action { get; private set; }
            public XmlNodeCM Node { get; private set; }
            public XmlNodeCM OldParent { get; private set; }
            public XmlNodeCM NewParent { get; private set; }
            public string OldValue { get; private set; }
            public string NewValue { get; private set; }
        }
        #endregion

        /// <summary>
        /// Handler signature for the six node-change events; BeforeEvent and AfterEvent pass the
        /// document as sender.
        /// </summary>
        public delegate void XmlNodeChangedEventHandlerCM(object sender, XmlNodeChangedEventArgsCM e);
    }
}
