/*
 * Manages the lifetime and structure of the schema-bound XML document: setting it up after load,
 * tearing it down, locking it, and inserting, cloning, moving and removing nodes while keeping
 * side indexes in step. Initialize runs once the document is loaded. It builds the node-to-schema
 * cache, processes anchors and external values, assigns temporary anchors in parallel, reorders
 * children to schema order and resolves anchor references, and only then subscribes to the raw
 * document events. Node operations share changedAnchors, removedAnchors, refsToAnchor, linksToNode
 * and the temporary attribute cache, so each DOM change updates these too. Most mutations are
 * bracketed by FireNodeInserting/FireNodeRemoving, whose false result cancels the step, and
 * FireNodeInserted/FireNodeRemoved afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;


using Lanlara.ConfigMaster.Attributes;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅ пїЅпїЅпїЅп
        /// </summary>
        /// <exception cref="UserTerminatedException"> пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅп </exception>
        private void Initialize()
        {
            // пїЅпїЅпїЅпїЅпїЅпїЅ пїЅп їп пїЅпїЅпїЅ, пїЅпїЅ пп пїЅпїЅпїЅпїЅпїЅп пїЅпїЅїпїЅпї.
            if (Assembly.GetEntryAssembly().GetName().Name == "ConfigManager")
            {
                // The version check runs only when the entry assembly has one particular name.
                // CheckRequiredVersion compares the schema with the running program's name and
                // assembly version and returns a non-empty reason when they do not fit.
                string reasonIfNotSupported = CheckRequiredVersion(Schema, Messages.Get("ShortProgramName"), Assembly.GetEntryAssembly().GetName().Version);

                if (!string.IsNullOrEmpty(reasonIfNotSupported))
                {
                    // A null or empty reason means the schema is accepted; otherwise the message
                    // goes through MessagesGUI, and the method's documentation names
                    // UserTerminatedException as a possible outcome of Initialize.
                    MessagesGUI.ThrowMessage("SchemaVersionRequiredError", Messages.Get("ShortProgramName"), reasonIfNotSupported);
                }
            }

            Log.Write(GetType().Name, "Initialize() Begin", Log.LogLevel.Confirm);

            // Runs before the anchor processing below, so those steps see the node-to-schema
            // mapping of the freshly loaded document.
            InitNodesToSchemaCache(document);

            Log.Write(GetType().Name, "InitNodesToSchemaCache() End", Log.LogLevel.Confirm);

            #region anchors

            ProcessAnchors();

            Log.Write(GetType().Name, "ProcessAnchors() End", Log.LogLevel.Confirm);

            // External editing values are handled after ProcessAnchors and before the temporary
            // anchors are assigned.
            ProcessExternalEditingValuesParallel();

            Log.Write(GetType().Name, "ProcessExternalEditingValuesParallel() End", Log.LogLevel.Confirm);

            // пїЅпїЅп, пїЅпїЅпїЅ пїЅпїЅпїЅ п.пїЅпїЅ пїЅпїЅпїЅпїЅ, пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅп пїЅ пїЅпїЅпїЅп. пїЅпїЅпїЅпї пїЅпїЅпїЅпїЅпї
            // пїЅпїЅ пїЅпїЅпїЅпїЅпїЅпїЅпї пїЅпїЅпїЅпїЅпї, пїЅ пїЅп.пїЅ. пїЅпїЅп, пїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅ пїЅп пїЅпїЅпїЅпїЅпїЅп пїЅпї пїЅпїЅпїЅ.
            bool showProgress = document.anchorsToNodes.Count > 100;

            // п.пїЅпїЅ пїЅпїЅпїЅпїЅ (пїЅпїЅпїЅп)
            try
            {
                // Progress is shown only for more than 100 anchored nodes: 100 anchors run
                // silently, while 101 show the two progress tasks below.
                if (showProgress)
                {
                    Progress.Progress_TaskStarted(Messages.Get("ReferencesAdding"), 0,false);
                }
                // AssignTempAnchors is called once per anchored node, concurrently and in no fixed
                // order, so per-node work must not rely on another node having been handled first.
                Parallel.ForEach(document.anchorsToNodes.Values, AssignTempAnchors);

                Log.Write(GetType().Name, "AssignTempAnchors() End", Log.LogLevel.Confirm);

                // Reordering starts at the document element and is paired with the schema children
                // of its schema element, so child order follows the schema before references are
                // resolved.
                ReorderChildNodesAndProcessEnumerations(document.DocumentElement,GetSchemaChildren(GetSchemaElement(document.DocumentElement)));

                Log.Write(GetType().Name, "ReorderChildNodesAndProcessEnumerations() End", Log.LogLevel.Confirm);

                if (showProgress)
                {
                    // The second task is started with a total of 0 and stepped once; the argument
                    // 1 fills the placeholder of the localized message.
                    Progress.Progress_TaskStarted(string.Format(Messages.Get("ReferencesRefreshing"),1 ),0 ,false);
                    Progress.Progress_Step();
                }

                // Reference resolution comes last, after temporary anchors and reordering;
                // showProgress is passed on so it reports to the same progress task.
                ProcessAnchorReferencesInXml(showProgress);

                Log.Write(GetType().Name, "ProcessAnchorReferencesInXml() End", Log.LogLevel.Confirm);
            }
            finally
            {
                // Stops the progress job even when a step throws, but only if one was started.
                if (showProgress)
                    Progress.Progress_JobStopped();
            }
            #endregion

            // Subscription happens after all loading work, so the insertions, removals and changes
            // made while initializing never reach document_NodeInserted and the other raw
            // handlers.
            SubscribeToRawDocumentEvents();
            // Reset last, so the freshly loaded document starts unmodified regardless of what the
            // steps above did.
            Modified = false;

            Log.Write(GetType().Name, "Initialize() End", Log.LogLevel.Confirm);
        }

        private void SubscribeToRawDocumentEvents()
        {
            // The flag makes repeated calls harmless: without it a second call would attach each
            // handler again and every raw event would run it twice.
            if (!rawDocumentEventsSubscribed)
            {
                document.NodeInserted += document_NodeInserted;
                document.NodeRemoved += document_NodeRemoved;
                document.NodeChanged += document_NodeChanged;
                rawDocumentEventsSubscribed = true;
            }
        }

        private void UnsubscribeToRawDocumentEvents()
        {
            // document can be null after Close; clearing the flag lets a later
            // SubscribeToRawDocumentEvents attach the handlers again.
            if (document != null && rawDocumentEventsSubscribed)
            {
                document.NodeInserted -= document_NodeInserted;
                document.NodeRemoved -= document_NodeRemoved;
                document.NodeChanged -= document_NodeChanged;
                rawDocumentEventsSubscribed = false;
            }
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅ пїЅ пїЅпїЅпїЅп. пїЅпїЅпїЅпїЅпїЅпїЅп пїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅп.
        /// </summary>
        public bool Close(bool closeDatabase = true)
        {
            // Always clears the content as well; this overload only chooses whether the database
            // connection is dropped.
            return Close(closeDatabase, true);
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅ пїЅ пїЅпїЅпїЅп. пїЅпїЅпїЅпїЅпїЅпїЅп пїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅп.
        /// </summary>
        public bool Close(bool closeDatabase, bool clearDocument)
        {
            // A false result from FireDocumentClosing cancels closing: nothing is cleared and
            // Close returns false.
            if (FireDocumentClosing())
            {
                // Record locks are released before the database disconnect that closeDatabase may
                // trigger.
                UnlockRecords(null);

                if (closeDatabase)
                {
                    DBDisconnect();
                }

                // All anchor, link, undo, lock and partial-load collections are emptied so nothing
                // from this document carries over into the next one.
                anchorRefsProcessOrder.Clear();

                removedAnchors.Clear();
                removedAnchorsDictionaries.Clear();
                changedAnchors.Clear();
                createdByAnchorIdentityAnchor.Clear();

                linksToNode.Clear();
                refsToAnchor.Clear();

                undoValues.Clear();
                partialFullLoadedNodes.Clear();
                allPartialFullLoadedNodes.Clear();
                lockedNodes.Clear();
                changedWOAnchors.Clear();
                enumToName.Clear();

                // document may already be null, for example after an earlier Close, so the anchor
                // map and handlers are only touched when it exists.
                if (document != null)
                {
                    document.anchorsToNodes.Clear();
                    // Handlers are detached before the children go, so the mass removal does not
                    // reach the raw-document handlers.
                    UnsubscribeToRawDocumentEvents();

                    if (clearDocument)
                    {
                        if (document.DocumentElement != null)
                        {
                            // enableEvents is off while RemoveAllChildren runs and is restored in
                            // finally even if removal throws; Modified is reset afterwards because
                            // each removal sets it.
                            enableEvents = false;
                            try
                            {
                                RemoveAllChildren(document.DocumentElement);
                            }
                            finally
                            {
                                enableEvents = true;
                            }
                            Modified = false;
                        }
                        // RemoveAll then drops the remaining nodes of the document object,
                        // including the document element.
                        document.RemoveAll();
                    }
                    // The reference is dropped whether or not clearDocument was set; with
                    // clearDocument false the content of the object is left in place.
                    document = null;
                }

                // With the schema gone, a later Clear will not rebuild anything, as it needs both
                // document and schema.
                documentSchema = null;
                documentSchemaRoot = null;

                return true;
            }

            return false;
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅп пїЅпїЅпїЅп.
        /// </summary>
        public virtual void Clear()
        {
            // Clear keeps the document and schema but empties the same collections Close does; the
            // null check covers a call after Close.
            if (document != null)
            {
                document.anchorsToNodes.Clear();
            }
            anchorRefsProcessOrder.Clear();

            removedAnchors.Clear();
            removedAnchorsDictionaries.Clear();
            changedAnchors.Clear();
            createdByAnchorIdentityAnchor.Clear();

            linksToNode.Clear();
            refsToAnchor.Clear();

            undoValues.Clear();
            partialFullLoadedNodes.Clear();
            allPartialFullLoadedNodes.Clear();
            lockedNodes.Clear();
            changedWOAnchors.Clear();
            enumToName.Clear();

            if (document != null && document.DocumentElement != null)
            {
                enableEvents = false;
                try
                {
                    // When handlers are attached they are removed for the loop and attached again
                    // afterwards, so the removals do not fire them and Clear leaves the
                    // subscription state as it found it.
                    if (rawDocumentEventsSubscribed)
                    {
                        UnsubscribeToRawDocumentEvents();

                        // Children are removed directly with RemoveChild rather than
                        // RemoveAllChildren, so no FireNodeRemoving veto can stop the loop and
                        // none of the link or anchor bookkeeping runs; the collections were
                        // emptied above for that reason.
                        while (document.DocumentElement.FirstChild != null)
                            document.DocumentElement.RemoveChild(document.DocumentElement.FirstChild);

                        SubscribeToRawDocumentEvents();
                    }
                    else
                    {
                        while (document.DocumentElement.FirstChild != null)
                            document.DocumentElement.RemoveChild(document.DocumentElement.FirstChild);
                    }
                }
                finally
                {
                    enableEvents = true;
                }
                // Modified is reset only when there was a document element to empty.
                Modified = false;
            }

            // Create rebuilds the root from the kept schema; without a schema the document stays
            // with an empty root.
            if (document != null && documentSchema != null)
            {
                // RemoveAll() ,пїЅ.пїЅ. пп пїЅпїЅпїЅпїЅп passingRootName.
                Create(document, documentSchema);
            }
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅп пїЅпїЅпїЅ.
        /// </summary>
        /// <param name="milliseconds">
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅ (пїЅ пїЅпїЅпїЅпїЅпїЅпїЅпїЅпїЅ).
        /// </param>
        /// <returns>Boolean, пїЅпїЅ true, пїЅпїЅпїЅпїЅ пїЅп пїЅпїЅпїЅпїЅ</returns>
        public bool Lock(int milliseconds = -1)
        {
            // Waits on documentLock; the default of -1 is passed straight to WaitOne, and false
            // means the wait timed out. Each successful Lock should be paired with one Unlock.
            return documentLock.WaitOne(milliseconds);
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅ.
        /// </summary>
        public void Unlock()
        {
            try
            {
                // Any exception from Release is logged and swallowed, so Unlock never throws to
                // its caller.
                documentLock.Release();
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅ.
        /// </summary>
        /// <param name="msForWait">
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅ (пїЅ пїЅпїЅпїЅпїЅпїЅпїЅпїЅпїЅ).
        /// </param>
        /// <returns>Boolean, пїЅпїЅ true, пїЅпїЅпїЅпїЅ пїЅп пїЅпїЅпїЅпїЅ</returns>
        public bool LockDocumentProcessing(int msForWait)
        {
            // Uses documentProcessing, a different wait handle from the one Lock uses, so holding
            // one does not block the other.
            return documentProcessing.WaitOne(msForWait);
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅ.
        /// </summary>
        public void UnlockDocumentProcessing()
        {
            // Unlike Unlock, exceptions from Release are not caught here and reach the caller.
            documentProcessing.Release();
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅп пїЅпїЅ пїЅпїЅпїЅпїЅпїЅпїЅп пїЅпїЅпїЅпїЅпїЅпїЅпї.
        /// </summary>
        public void CancelAllChanges()
        {
            // Only change tracking is reset; the DOM is not reverted, so node content stays as it
            // is.
            changedAnchors.Clear();
            fixChangedAnchors.Clear();
            removedAnchors.Clear();
            removedAnchorsDictionaries.Clear();
            Modified = false;
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅп `p` пїЅ пїЅпїЅпїЅпїЅпїЅп `nodeToInsert` пїЅпїЅпїЅ.
        /// </summary>
        /// <param name="parent">
        /// пїЅпїЅпїЅп.
        /// </param>
        /// <param name="nodeToInsert">
        /// пїЅпїЅпїЅпїЅ.
        /// </param>
        /// <param name="reason">
        /// пїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅ.
        /// </param>
        /// <returns>
        /// пїЅ пїЅпїЅпїЅпїЅ пїЅпїЅ пїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅ, пїЅпїЅпїЅпїЅ пїЅпїЅ false.
        /// </returns>
        public bool CanInsertItem(XmlNodeCM parent, XmlNodeCM nodeToInsert, ref string reason)
        {
            // Resolves the node's schema element and defers to the schema-based overload.
            return CanInsertItem(parent, GetSchemaElement(nodeToInsert), ref reason);
        }

        public bool CanInsertItem(XmlNodeCM parent, XmlSchemaElement nodeSchema, ref string reason)
        {
            // Insertion is refused on the document node and wherever nodeSchema is not among the
            // schema children of the parent's schema element; reason is written only on refusal,
            // so callers should initialize it.
            if ((parent.NodeType == XmlNodeType.Document) ||
                !GetSchemaChildren(GetSchemaElement(parent)).Contains(nodeSchema))
            {
                reason = "CannotInsertHere";
                return false;
            }

            // CheckChildCount gets MaxOccurs as its limit; a true result means the parent already
            // holds enough children with this name, so another is refused.
            if (CheckChildCount(parent, nodeSchema.Name, nodeSchema.MaxOccurs))
            {
                reason = "CannotAddMore";
                return false;
            }

            return true;
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅп пїЅпїЅпїЅпїЅп `nodeToRemove` пїЅпїЅп пїЅпїЅпїЅпїЅп пїЅпїЅпїЅ.
        /// </summary>
        /// <param name="nodeToRemove">пїЅпїЅпїЅпїЅ.</param>
        /// <param name="reason">пїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅпїЅ.</param>
        /// <param name="ignoreReferencedTo">
        /// true - пїЅпїЅпїЅпї пїЅпїЅ п.пїЅ. пїЅпїЅпїЅпїЅ.//пїЅпїЅпїЅ пїЅпїЅ пїЅпïїЅпїЅ//
        /// </param>
        /// <returns>
        /// пїЅ пїЅпїЅпїЅпїЅ пїЅпїЅ пїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅп, пїЅпїЅпїЅпїЅ пїЅпїЅ false.
        /// </returns>
        public bool CanRemoveItem(XmlNodeCM nodeToRemove, ref string reason, bool ignoreReferencedTo = false)
        {
            XmlSchemaElement schema = GetSchemaElement(nodeToRemove);

            // Reference checking applies only to elements whose schema has the AutoAnchor
            // attribute, and is skipped entirely when ignoreReferencedTo is true.
            if (!ignoreReferencedTo && GetSchemaAttributeInternal(schema, "Lanlara:AutoAnchor", false))
            {
                // An empty anchor means nothing can refer to the record, so the check is skipped.
                CAnchor anchor = GetRecordAnchor(nodeToRemove, true);

                if (!anchor.IsEmpty() && document != null && document.DocumentElement != null)
                {
                    // The test inside does not use the loop variable, so it decides at the first
                    // top-level child that is not nodeToRemove's parent.
                    foreach (XmlNodeCM node in document.DocumentElement.ChildNodes)
                    {
                        if (!ReferenceEquals(node, nodeToRemove.ParentNode))
                        {
                            HashSet<XmlNodeCM> nodesSet;
                            // The record counts as referenced when refsToAnchor has a non-empty
                            // set for its anchor, or, in partial mode, when CheckAnchorRef reports
                            // a reference.
                            if ((refsToAnchor.TryGetValue(anchor, out nodesSet) && (nodesSet.Count > 0)) || (IsPartialMode && CheckAnchorRef(nodeToRemove)))
                            {
                                reason = "DictRecordHasLinks";
                                return false;
                            }
                        }
                    }
                }
            }

            // An unknown schema element blocks removal, but only after the reference check above
            // has run.
            if (schema == null)
            {
                reason = "CannotRemoveNode";
                return false;
            }

            // Removal below MinOccurs is refused by asking whether MinOccurs + 1 siblings of this
            // name exist. With MinOccurs 1, a lone sibling fails the check and stays; with two
            // siblings one may go.
            if ((schema.MinOccurs > 0) && !CheckChildCount(nodeToRemove.ParentNode, nodeToRemove.Name, schema.MinOccurs + 1))
            {
                reason = "CannotRemoveNode";
                return false;
            }

            return true;
        }


        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпї `node` пїЅ `child` пїЅпїЅп пїЅпїЅпїЅпїЅ. пїЅпїЅпїЅпїЅ. пїЅпїЅпїЅп пїЅпїЅп `setModified` пїЅпїЅпїЅпїЅп
        /// пїЅпїЅпїЅпїЅпïїЅпїЅпїЅпї пїЅпїЅпїЅпїЅпїЅпïїЅп пїЅ пїЅпїЅп, пїЅпїЅпїЅпїЅ false.
        /// </summary>
        /// <param name="parent">пїЅпїЅпїЅп.</param>
        /// <param name="child">пїЅпїЅпїЅпїЅ.</param>
        /// <param name="setModified">пїЅ пїЅп.пїЅ., пїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅпïїЅп пїЅпїЅпїЅпїЅпїЅпïїЅп п Modified=true.</param>
        public void RemoveChildNode(XmlNodeCM parent, XmlNodeCM child, bool setModified = true)
        {
            // The public path always purges descendants from the temporary attribute cache;
            // RemoveAllChildrenRecursivelyFromRootDictionary reaches the helper with false
            // instead.
            RemoveChildNodeHelper(parent, child, setModified, true);
        }

        private void RemoveChildNodeHelper(XmlNodeCM parent, XmlNodeCM child, bool setModified, bool removeChildrenFromTempCache)
        {
            // The schema element is looked up before the node is detached.
            XmlSchemaElement schema = GetSchemaElement(child);

            // RemoveChild runs only when child still belongs to this parent, but the bookkeeping
            // below runs either way, so a node that is already detached still gets its links and
            // cache entries cleared.
            if (ReferenceEquals(child.ParentNode, parent))
            {
                parent.RemoveChild(child);
            }

            if (schema != null)
            {
                // For each link schema where IsParentOf(schemaElement, schema) holds, every link
                // node whose parent lies under parent has its link cleared through LinkNodes with
                // null.
                foreach (XmlSchemaElement schemaElement in linksToNode.Keys)
                {
                    if (IsParentOf(schemaElement, schema))
                    {
                        foreach (XmlNodeCM linkNode in linksToNode[schemaElement])
                        {
                            if (IsParentOf(parent, linkNode.ParentNode))
                            {
                                LinkNodes(linkNode.ParentNode, null);
                            }
                        }
                    }
                }

                // If the removed node's schema itself has a Link attribute, the node is dropped
                // from the linksToNode entry keyed by the schema parent of the linked element.
                string linkAttrValue = GetSchemaAttributeInternal(schema, "Lanlara:Link", null);

                if (!string.IsNullOrEmpty(linkAttrValue))
                {
                    XmlSchemaElement linkedSchema = document.GetSchemaChildInternal(schema, linkAttrValue);
                    linkedSchema = GetSchemaParent(linkedSchema);
                    if (linkedSchema != null && linksToNode.ContainsKey(linkedSchema))
                    {
                        linksToNode[linkedSchema].Remove(child);
                    }
                }
            }

            RemoveFromTempAttributesCache(child, removeChildrenFromTempCache);

            // With setModified, a removed node that has its own anchor but no reference anchor has
            // that anchor added to changedAnchors.
            if (setModified)
            {
                Modified = true;
                CAnchor anchorRef = GetRecordAnchorRef(child, true);
                CAnchor anchor = GetRecordAnchorRef(child, false);

                if (anchorRef.IsEmpty() && !anchor.IsEmpty())
                {
                    changedAnchors.Add(anchor);
                }
            }
        }


        /// <summary>
        /// Unlike RemoveChildNode, setModified defaults to false here.
        /// </summary>
        public void RemoveChildNodeRecursively(XmlNodeCM parent, XmlNodeCM child, bool setModified = false)
        {
            // Element children are removed depth-first so each gets its own link and cache
            // cleanup. The loop stops at the first non-element child, and that child and any later
            // siblings leave with child without cleanup of their own. A non-element child is
            // simply detached with no bookkeeping.
            if (child.NodeType == XmlNodeType.Element)
            {
                while (child.HasChildNodes)
                {
                    if (child.FirstChild.NodeType != XmlNodeType.Element)
                        break;

                    RemoveChildNodeRecursively(child, child.FirstChild, setModified);
                }

                XmlSchemaElement schema = GetSchemaElement(child);

                // No parent check here, unlike RemoveChildNodeHelper; XmlNode.RemoveChild throws
                // when child is not a child of parent.
                parent.RemoveChild(child);

                if (schema != null)
                {
                    foreach (XmlSchemaElement schemaElement in linksToNode.Keys)
                    {
                        // Differs from the helper by skipping empty link lists and the removed
                        // node's own schema.
                        if (linksToNode[schemaElement].Count > 0 && !ReferenceEquals(schema, schemaElement))
                        {
                            if (IsParentOf(schemaElement, schema))
                            {
                                foreach (XmlNodeCM linkNode in linksToNode[schemaElement])
                                {
                                    if (IsParentOf(parent, linkNode.ParentNode))
                                    {
                                        LinkNodes(linkNode.ParentNode, null);
                                    }
                                }
                            }
                        }
                    }

                    string linkAttrValue = GetSchemaAttributeInternal(schema, "Lanlara:Link", null);

                    if (!string.IsNullOrEmpty(linkAttrValue))
                    {
                        XmlSchemaElement linkedSchema = document.GetSchemaChildInternal(schema, linkAttrValue);
                        linkedSchema = GetSchemaParent(linkedSchema);
                        if (linkedSchema != null && linksToNode.ContainsKey(linkedSchema))
                        {
                            linksToNode[linkedSchema].Remove(child);
                        }
                    }
                }

                // Descendants are always purged from the temporary cache.
                RemoveFromTempAttributesCache(child, true);

                if (setModified)
                {
                    Modified = true;

                    CAnchor anchorRef = GetRecordAnchorRef(child, true);
                    CAnchor anchor = GetRecordAnchorRef(child, false);

                    if (anchorRef.IsEmpty() && !anchor.IsEmpty())
                    {
                        changedAnchors.Add(anchor);
                    }
                }

            }
            else
                parent.RemoveChild(child);
        }


        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпı `node` пїЅ `child` пїЅпїЅп пїЅпїЅпїЅпїЅ. пїЅпїЅпїЅпïїЅ, пїЅпїЅ пїЅпїЅпїЅпїЅпїЅпїЅпї пїЅпїЅпїЅпїЅпїЅпïїЅп пїЅ пїЅпїЅп,
        /// пїЅпїЅпїЅпїЅ false. пїЅпїЅпїЅ пїЅпїЅпп пїЅпї пїЅпїЅпїЅпїЅпїЅпїЅ, пїЅпїЅ пїЅпїЅпїЅпïїЅ пїЅпїЅпїЅпїЅпїЅпїЅпї пїЅпїЅпїЅпїЅпїЅпïїЅп пїЅ
        /// пїЅпїЅп.пїЅ., пїЅпїЅпїЅпïїЅ пїЅпїЅ `setModified` пїЅпїЅпїЅпїЅп пїЅпïїЅпïїЅпїЅпїЅпїЅпїЅп пїЅ `processRemovedEvents` пїЅпїЅпïїЅп.
        /// </summary>
        /// <param name="parent">пїЅпїЅпїЅп.</param>
        /// <param name="child">пїЅпїЅпїЅпїЅ.</param>
        /// <param name="setModified">пїЅ пїЅп.пїЅ., пїЅпїЅпїЅпїЅ пїЅпїЅпїЅпїЅпïїЅп пїЅпїЅпїЅпїЅпїЅпïїЅп п Modified=true.</param>
        /// <param name="processRemovedEvents">пїЅ пїЅп.пїЅ., пїЅпïїЅпïїЅпїЅпїЅ пїЅпїЅпїЅпїЅпїЅпïїЅпїЅ пїЅпїЅпïїЅпїЅ п OnNodeRemoved.</param>
        public void RemoveChildNode(
            XmlNodeCM parent, XmlNodeCM child, bool setModified, bool processRemovedEvents)
        {
            // The flag holds only for this call and is set back to true in finally, so afterwards
            // it is true even if it was false before or the removal threw.
            try
            {
                ProcessNodeRemovedEvents = processRemovedEvents;

                RemoveChildNode(parent, child, setModified);
            }
            finally
            {
                ProcessNodeRemovedEvents = true;
            }
        }

        private void SetReadOnlyAttributes(XmlNodeCM node, XmlSchemaElement schemaElement)
        {
            // Marks the node when its schema says ReadOnly. A node whose schema has AnchorRef gets
            // all children marked in one call and is not descended into; otherwise each element
            // child is matched by name among the immediate schema children.
            if (node != null && GetSchemaAttributeInternal(schemaElement, "Lanlara:ReadOnly", false))
            {
                SetNodeReadOnly(node, true, false);
            }

            if (node != null && node.HasChildNodes)
            {
                if (HasSchemaAttributeInternal(schemaElement, "Lanlara:AnchorRef"))
                {
                    SetNodeChildrenReadOnly(node, true, false);
                }
                else
                {
                    foreach (XmlNodeCM child in node.ChildNodes)
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            XmlSchemaElement childSchema =
                                GetImmediateSchemaChildByNameInternal(schemaElement, child.Name);
                            // A read-only child that is also a reference has its children marked
                            // here, because the recursion below skips reference children.
                            if (GetSchemaAttributeInternal(childSchema, "Lanlara:ReadOnly", false))
                            {
                                SetNodeReadOnly(child, true, false);
                                if (HasSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef"))
                                {
                                    SetNodeChildrenReadOnly(child, true, false);
                                }
                            }

                            if (!HasSchemaAttributeInternal(childSchema, "Lanlara:AnchorRef"))
                            {
                                SetReadOnlyAttributes(child, childSchema);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clones a record and gives the copy its own identity: identityPath picks a node inside
        /// the clone, and identityValue is either written as its text or, for reference fields,
        /// resolved to the record whose UI name matches.
        /// </summary>
        public XmlNodeCM AddNodeClone(XmlNodeCM newParent, XmlNodeCM nodeToClone, string identityPath,
            string identityValue, bool ignoreIdentityWithClean)
        {
            // Order matters: read-only marks are stripped and re-derived from the schema, copied
            // anchors are cleaned and new ones assigned, and references are checked, all before
            // the clone joins the document.
            XmlNodeCM clone = CloneNodeWithTempAttributes(nodeToClone);

            XmlSchemaElement cloneSchemaElement = GetSchemaElement(nodeToClone);

            // The ReadOnly marker, by its short name, and FavoriteNode are removed so the clone
            // does not inherit them; SetReadOnlyAttributes then reapplies only what the schema
            // requires.
            RemoveAttributes(clone, true,
                SchemeAttributes.GetShortName("Lanlara:ReadOnly"), "FavoriteNode");

            SetReadOnlyAttributes(clone, cloneSchemaElement);

            CleanAnchorForNodes(clone, false);

            AssignNewAnchors(clone, true, false, true);

            CheckRefsToAnchor(clone);

            XmlNodeCM node = GetNode(clone, identityPath);

            XmlSchemaElement nodeSchema = document.GetSchemaChildInternal(cloneSchemaElement, identityPath);

            // A field counts as a reference only when its schema has both AnchorRef and
            // ComboBoxSelection; any other field gets identityValue as plain text.
            bool isReference = HasSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef") &&
                HasSchemaAttributeInternal(nodeSchema, "Lanlara:ComboBoxSelection");

            if (!isReference)
            {
                if (node != null)
                    node.InnerText = identityValue;
            }
            else if (node != null)
            {
                string refAnchorRef = GetSchemaAttributeInternal(nodeSchema, "Lanlara:AnchorRef", null);

                // Candidates are all nodes at the AnchorRef path from the document root; the first
                // whose UI name equals identityValue becomes the target, and with no match the
                // copied reference stays as it was.
                List<XmlNodeCM> refNodes = GetNodes(Xml.DocumentElement, refAnchorRef);

                XmlSchemaElement anchorRefElement = document.GetSchemaChildInternal(SchemaRoot, refAnchorRef);

                foreach (XmlNodeCM refNode in refNodes)
                {
                    if (GetNodeUINameInternal(refNode, anchorRefElement, false, null) == identityValue)
                    {
                        ChangeReference(node, refNode);
                        break;
                    }
                }
            }

            // The identity node's name is passed along, or null when identityPath found nothing in
            // the clone.
            CleanCloneNodesWithCleanAttribute(clone, true, cloneSchemaElement, node != null ? node.Name : null);
            AssignNewAutoGenerated(clone, cloneSchemaElement, true);

            // An empty anchor reference sends AddClone down the branch that assigns the clone
            // fresh anchors of its own.
            AddClone(newParent, clone, CAnchor.Empty());

            CleanAutoGeneratedIndexes(clone, true);
            AssignNewAutoGeneratedIndexes(clone, true);

            if (IsPartialMode && IsDictionaryNode(clone))
            {
                allPartialFullLoadedNodes.Add(clone);
            }

            return clone;
        }

        public XmlNodeCM AddNodeClone(XmlNodeCM newParent, XmlNodeCM nodeToClone, CAnchor addAnchorRef)
        {
            // Anchors are cleaned but not reassigned here: a non-empty addAnchorRef makes AddClone
            // set it as the clone's reference, while an empty one makes AddClone assign fresh
            // anchors.
            XmlNodeCM clone = CloneNodeWithTempAttributes(nodeToClone);

            CleanAnchorForNodes(clone, false);
            AddClone(newParent, clone, addAnchorRef);

            return clone;
        }

        public void AddNodeClone(XmlNodeCM newParent, XmlNodeCM nodeToClone)
        {
            // Same sequence as the identity overload, without the read-only reset, the reference
            // check and the identity value.
            XmlNodeCM clone = CloneNodeWithTempAttributes(nodeToClone);

            CleanAnchorForNodes(clone, false);
            AssignNewAnchors(clone, true, false, true);
            CleanCloneNodesWithCleanAttribute(clone, true, GetSchemaElement(nodeToClone), null);
            AssignNewAutoGenerated(clone, GetSchemaElement(nodeToClone), true);

            AddClone(newParent, clone, CAnchor.Empty());

            CleanAutoGeneratedIndexes(clone, true);
            AssignNewAutoGeneratedIndexes(clone, true);
        }

        public List<XmlNodeCM> AddNodeClone(XmlNodeCM newParent, XmlNodeCM nodeToClone, string identityPath,
            string[] identityValues, bool ignoreIdentityPathWithClean)
        {
            // Runs the single-value overload once per value under Lock, with a cancellable task of
            // identityValues.Length steps. A cancel returns null and leaves clones already added
            // in the document: cancelling at the third step leaves two new clones.
            List<XmlNodeCM> clones = new List<XmlNodeCM>(identityValues.Length);

            try
            {
                Lock();
                Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);
                Progress.Progress_TaskStarted(Messages.Get("Copying"), identityValues.Length, true);

                for (int i = 0; i < identityValues.Length; ++i)
                {
                    if (!Progress.Progress_Step())
                    {
                        clones = null;
                        break;
                    }

                    clones.Add(AddNodeClone(newParent, nodeToClone,
                        identityPath, identityValues[i], ignoreIdentityPathWithClean));
                }
            }
            finally
            {
                // Unlock and JobStopped run in finally, so an exception mid-loop still releases
                // the document lock and closes the progress job.
                Unlock();
                Progress.Progress_JobStopped();
            }

            return clones;
        }

        private void AddClone(XmlNodeCM newParent, XmlNodeCM clone, CAnchor addAnchorRef)
        {
            // A clone without a temporary anchor gets a new one before anything else.
            CAnchor anchorTemp = GetRecordTempAnchor(clone);
            if (anchorTemp.IsEmpty())
            {
                SetRecordTempAnchor(clone, CAnchor.CreateNew());
            }

            // A veto leaves the clone detached and returns silently; overloads that return the
            // clone still return it.
            if (!FireNodeInserting(newParent, clone)) return;

            bool parentIsDictionary = IsDictionary(newParent);

            // The parent's text is captured before the append changes its InnerText; dictionary
            // parents skip this because they never reach ProcessLocalDictionaryChanges.
            string oldParentValue = parentIsDictionary ? "" : newParent.InnerText;

            newParent.AppendChild(clone);

            // With an anchor reference, the copied Anchor attribute is dropped and the clone
            // becomes a reference; it gets its own fresh anchor, registered in anchorsToNodes,
            // only when its schema has AutoAnchor. Otherwise fresh anchors are assigned and the
            // clone's anchor is marked changed.
            if (!addAnchorRef.IsEmpty())
            {
                clone.RemoveAttribute("Anchor");

                SetRecordAnchorRef(clone, addAnchorRef);

                if (GetSchemaAttributeInternal(GetSchemaElement(clone), "Lanlara:AutoAnchor", false))
                {
                    CAnchor anchor = CAnchor.CreateNew();
                    document.anchorsToNodes[anchor] = clone;
                    SetRecordAnchor(clone, anchor);
                }

                NumberNodes(clone);
            }
            else
            {
                AssignNewAnchors(clone, false, false, true);

                CAnchor anchor = GetRecordAnchor(clone);
                changedAnchors.Add(anchor);
            }

            LinkNodesWithAnchorIdentity(clone, true, 0, null, null);

            LinkNodesWithLink(clone);

            Modified = true;

            // When the parent is an anchored record with a temporary anchor, the insert is
            // propagated at the clone's position, the parent's last index: a parent with 3
            // children after the append passes 2.
            CAnchor parentAnchor = GetRecordAnchor(newParent);
            if (!parentAnchor.IsEmpty())
            {
                CAnchor anchorTempParent = GetRecordTempAnchor(newParent);
                if (!anchorTempParent.IsEmpty())
                {
                    if (!addAnchorRef.IsEmpty())
                    {
                        PropagateRecordModification(
                            parentAnchor,
                            (n) => PropagateDictionaryAnchorRefInsert(n, clone, anchorTempParent, addAnchorRef,
                                newParent.ChildNodes.Count - 1));
                    }
                    else
                    {
                        PropagateRecordModification(
                            parentAnchor,
                            (n) =>
                                PropagateDictionaryItemInsert(n, clone, anchorTempParent, newParent.ChildNodes.Count - 1));
                    }
                }
                // The parent's anchor is marked changed even without a temporary anchor, when
                // nothing is propagated.
                changedAnchors.Add(parentAnchor);
            }

            if (!parentIsDictionary)
            {
                ProcessLocalDictionaryChanges(newParent, clone, oldParentValue, false);
            }

            if (IsPartialMode && IsDictionaryNode(clone))
            {
                allPartialFullLoadedNodes.Add(clone);
            }

            // Fired last, after all bookkeeping, so listeners see the clone fully linked.
            FireNodeInserted(newParent, clone);
        }
        public void CopyContent(XmlNodeCM newParent, XmlNodeCM oldParent)
        {
            // RemoveAllChildren stops at a veto, so some old children of newParent can remain. No
            // anchor cleanup runs on the clones here; number attributes are stripped only when
            // local reference changes are in use.
            RemoveAllChildren(newParent);
            foreach (XmlNodeCM node in oldParent.ChildNodes)
            {
                XmlNodeCM nodeClone = CloneNodeWithTempAttributes(node);
                if (CanUseLocalReferenceChanges)
                    RemoveNumberAttrs(nodeClone);
                // A vetoed child is skipped and the loop goes on; Modified is set even if every
                // insert was vetoed.
                if (FireNodeInserting(newParent, nodeClone))
                {
                    newParent.AppendChild(nodeClone);
                    FireNodeInserted(newParent, nodeClone);
                }
            }

            Modified = true;
        }

        public void MoveNode(XmlNodeCM newParent, XmlNodeCM nodeToMove)
        {
            // Moves by inserting a clone and removing the original, so the node under newParent is
            // a different object from nodeToMove, and it is not returned.
            XmlNodeCM clone = CloneNodeWithTempAttributes(nodeToMove);

            XmlNodeCM oldParent = nodeToMove.ParentNode;

            if (!FireNodeRemoving(oldParent, nodeToMove))
            {
                return;
            }

            // Both vetoes are asked before any change; when the insert is vetoed, removing
            // listeners were consulted but nothing moves.
            if (!FireNodeInserting(newParent, clone))
            {
                return;
            }

            newParent.AppendChild(clone);

            // ParentNode is checked again because listeners ran in between.
            if (nodeToMove.ParentNode != null)
            {
                nodeToMove.ParentNode.RemoveChild(nodeToMove);
            }

            // Removal is reported before insertion, both after the DOM has changed.
            FireNodeRemoved(oldParent, nodeToMove);
            FireNodeInserted(newParent, clone);

            Modified = true;
        }

        /// <summary>
        /// пїЅпїЅпїЅпїЅпїЅпїЅп nodeToMove пїЅ identityPath пїЅпїЅпïїЅ пїЅпїЅпїЅпїЅ.
        /// </summary>
        /// <param name="newParent">пїЅпїЅпїЅп.</param>
        /// <param name="nodeToMove">пїЅпїЅпїЅпїЅ.</param>
        /// <param name="identityPath">пїЅпïїЅпїЅ пїЅ пїЅпїЅпїЅпïїЅ пїЅпïїЅпїЅпïїЅп пïїЅ пїЅпつпїЅ пїЅпїЅпїЅпїЅпїЅп.</param>
        /// <param name="identityValue">пїЅп.</param>
        public void MoveNode(XmlNodeCM newParent, XmlNodeCM nodeToMove, string identityPath, string identityValue)
        {
            XmlNodeCM clone = CloneNodeWithTempAttributes(nodeToMove);

            XmlNodeCM oldParent = nodeToMove.ParentNode;

            if (!FireNodeRemoving(oldParent, nodeToMove))
            {
                return;
            }

            if (!FireNodeInserting(newParent, clone))
            {
                return;
            }

            // Unlike the other MoveNode, the identity value is written into the clone before it is
            // attached, and Modified is set before the events fire.
            XmlNodeCM node = GetNode(clone, identityPath);
            node.InnerText = identityValue;

            newParent.AppendChild(clone);

            if (nodeToMove.ParentNode != null)
            {
                nodeToMove.ParentNode.RemoveChild(nodeToMove);
            }

            Modified = true;

            FireNodeRemoved(oldParent, nodeToMove);
            FireNodeInserted(newParent, clone);
        }

        public void RemoveNode(XmlNodeCM nodeToRemove)
        {
            // A plain removal counts as a change and honors record locking.
            RemoveNode(nodeToRemove, true, true);
        }

        public void RemoveNode(XmlNodeCM nodeToRemove, bool changeModified, bool lockNodes)
        {
            // A null or parentless node is ignored, and a veto from FireNodeRemoving also makes
            // the call a no-op.
            XmlNodeCM parent = nodeToRemove != null ? nodeToRemove.ParentNode : null;

            if (parent != null && FireNodeRemoving(parent, nodeToRemove))
            {
                // Snapshots let the finally block restore change tracking when changeModified is
                // false, so the removal then leaves no trace in Modified or the anchor lists.
                bool oldModified = Modified;
                bool oldDoLockRecords = DoLockRecords;
                UniqueList<CAnchor> oldChangedAnchors = new UniqueList<CAnchor>(changedAnchors);
                UniqueList<CAnchor> oldRemovedAnchors = new UniqueList<CAnchor>(removedAnchors);
                Dictionary<CAnchor, string> oldRemovedAnchorsDictionaries =
                    new Dictionary<CAnchor, string>(removedAnchorsDictionaries);

                // Record locking is turned off only for this call and restored in finally.
                if (!lockNodes)
                {
                    DoLockRecords = false;
                }

                try
                {
                    CAnchor nodeAnchor = GetRecordAnchor(nodeToRemove);
                    
                    // Anchored records get extra work: local dictionary removes, clearing
                    // references that point at this record, and propagating the removal keyed by
                    // its temporary anchor.
                    if (!nodeAnchor.IsEmpty())
                    {
                        ProcessLocalDictionaryRemoves(nodeToRemove);
                        CAnchor AnchorValue = GetRecordTempAnchor(nodeToRemove);

                        CAnchor removedAnchor = GetRecordAnchor(nodeToRemove);
                        HashSet<XmlNodeCM> referringNodes;
                        if (!removedAnchor.IsEmpty() && refsToAnchor.TryGetValue(removedAnchor, out referringNodes))
                        {
                            // The referrer set is copied because ChangeReference may update
                            // refsToAnchor while it is being iterated.
                            UniqueList<XmlNodeCM> referringNodesCopy = new UniqueList<XmlNodeCM>(referringNodes);
                            foreach (XmlNodeCM referringNode in referringNodesCopy)
                            {
                                if (GetSchemaElement(referringNode) != null)
                                {
                                    string referringAnchorRef = GetSchemaAttributeInternal(GetSchemaElement(referringNode), "Lanlara:AnchorRef", null);
                                    if (!string.IsNullOrEmpty(referringAnchorRef))
                                    {
                                        XmlSchemaElement removedSchema = GetSchemaElement(nodeToRemove);
                                        XmlSchemaElement referencedSchema = document.GetSchemaChildInternal(SchemaRoot, referringAnchorRef);
                                        // A referrer is cleared only when its AnchorRef path
                                        // resolves to the removed node's own schema element, so
                                        // references of another kind with the same anchor are left
                                        // alone.
                                        if (ReferenceEquals(referencedSchema, removedSchema))
                                        {
                                            ChangeReference(referringNode, null);
                                        }
                                    }
                                }
                            }
                        }

                        PropagateRecordModification(
                            nodeAnchor,
                            (n) => PropagateDictionaryItemRemove(n, AnchorValue));

                        changedAnchors.Add(nodeAnchor);
                    }
                    
                    // Every AnchorRef node inside the removed subtree leaves refsToAnchor, and a
                    // set left empty is removed so CanRemoveItem's non-empty test does not find
                    // stale entries.
                    List<XmlNodeCM> nodesWithAnchorRef = GetNodesWithSchemaAttribute(nodeToRemove,
                        "Lanlara:AnchorRef", false);

                    foreach (XmlNodeCM nodeWithAnchorRef in nodesWithAnchorRef)
                    {
                        CAnchor anchorRef = GetRecordAnchorRef(nodeWithAnchorRef, true);
                        if (!anchorRef.IsEmpty())
                        {
                            HashSet<XmlNodeCM> nodesSet;
                            if (refsToAnchor.TryGetValue(anchorRef, out nodesSet))
                            {
                                nodesSet.Remove(nodeWithAnchorRef);
                                if (nodesSet.Count == 0)
                                {
                                    HashSet<XmlNodeCM> removedNodesSet;
                                    refsToAnchor.TryRemove(anchorRef, out removedNodesSet);
                                }
                            }
                        }
                    }

                    // Runs with setModified true; the restore below undoes its tracking effects
                    // when changeModified is false.
                    RemoveChildNode(parent, nodeToRemove, true);
                    FireNodeRemoved(parent, nodeToRemove);
                }
                finally
                {
                    if (!changeModified)
                    {
                        changedAnchors.Clear();
                        removedAnchors.Clear();

                        changedAnchors.AddRange(oldChangedAnchors);
                        removedAnchors.AddRange(oldRemovedAnchors);
                        // Restored as a new dictionary rather than refilled, so any holder of the
                        // previous dictionary object does not see the restore.
                        removedAnchorsDictionaries = new Dictionary<CAnchor, string>(oldRemovedAnchorsDictionaries);
                        Modified = oldModified;
                    }

                    if (!lockNodes)
                    {
                        DoLockRecords = oldDoLockRecords;
                    }
                }
            }
        }

        public void AddChildNode(XmlNodeCM parent, XmlNodeCM child)
        {
            // A plain insert with veto and events; unlike AddClone, no anchor, link or dictionary
            // bookkeeping runs.
            if (!FireNodeInserting(parent, child))
            {
                return;
            }

            parent.AppendChild(child);
            Modified = true;
            FireNodeInserted(parent, child);
        }

        public void InsertChildNode(XmlNodeCM parent, XmlNodeCM child, int index)
        {
            if (!FireNodeInserting(parent, child))
            {
                return;
            }

            // Index 0 prepends; an index inside the range inserts after the child at index - 1, so
            // the new child lands at that index; anything else, negative or past the end, appends.
            // With 3 children, index 2 lands at position 2, while 3 or -1 appends.
            if (index == 0)
            {
                parent.PrependChild(child);
            }
            else if (index > 0 && index < parent.ChildNodes.Count)
            {
                parent.InsertAfter(child, parent.ChildNodes[index - 1]);
            }
            else
            {
                parent.AppendChild(child);
            }

            Modified = true;
            FireNodeInserted(parent, child);
        }

        public void InsertChildNode(XmlNodeCM parent, XmlNodeCM child, XmlNodeCM oldChild, bool after)
        {
            if (!FireNodeInserting(parent, child))
            {
                return;
            }

            // A null oldChild follows XmlNode rules: InsertAfter then puts child first and
            // InsertBefore puts it last.
            if (after)
            {
                parent.InsertAfter(child, oldChild);
            }
            else
            {
                parent.InsertBefore(child, oldChild);
            }

            Modified = true;
            FireNodeInserted(parent, child);
        }

        public void RemoveAllChildren(XmlNodeCM node)
        {
            // Events fire for each direct child in turn, and descendants are purged from the
            // temporary cache.
            RemoveAllChildrenHelper(node, true);
        }

        private void RemoveAllChildrenHelper(XmlNodeCM node, bool removeChildrenFromTempCache)
        {
            // If a listener vetoes removal of the first child, the loop stops and the remaining
            // children stay attached.
            while (node.HasChildNodes)
            {
                if (FireNodeRemoving(node, node.FirstChild))
                {
                    XmlNodeCM childRemoved = node.FirstChild;

                    // setModified is true, so Modified is set and each removed node with its own
                    // anchor and no reference anchor is marked changed.
                    RemoveChildNodeHelper(node, childRemoved, true, removeChildrenFromTempCache);

                    FireNodeRemoved(node, childRemoved);
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Same loop as RemoveAllChildren, but each child goes through RemoveChildNodeRecursively,
        /// so every element of the subtree gets cleanup; events still fire only for direct
        /// children.
        /// </summary>
        public void RemoveAllChildrenRecursively(XmlNodeCM node)
        {
            while (node.HasChildNodes)
            {
                if (FireNodeRemoving(node, node.FirstChild))
                {
                    XmlNodeCM childRemoved = node.FirstChild;

                    RemoveChildNodeRecursively(node, childRemoved, true);

                    FireNodeRemoved(node, childRemoved);
                }
                else
                {
                    break;
                }
            }
        }

        private void RemoveAllChildrenRecursivelyFromRootDictionary(XmlNodeCM node)
        {
            // Empties a root dictionary in order: sub-dictionaries with database tables first,
            // then link entries related to node, then node's own children, and finally orphaned
            // nodes; descendants stay in the temporary cache.
            List<XmlNodeCM> subDictionaries = GetSubDictionariesWithDatabaseTables(node);

            foreach (XmlNodeCM subDict in subDictionaries)
            {
                RemoveAllChildrenHelper(subDict, false);
            }
            List<XmlNodeCM> removedLinkNodes;

            foreach (XmlSchemaElement schemaElement in linksToNode.Keys)
            {
                if (linksToNode[schemaElement].Count > 0)
                {
                    // Matches are collected first and removed afterwards, so the collection is not
                    // changed while it is enumerated.
                    removedLinkNodes = new List<XmlNodeCM>();
                    foreach (XmlNodeCM subDict in linksToNode[schemaElement])
                    {
                        if (IsParentOf(subDict, node))
                            removedLinkNodes.Add(subDict);
                    }
                    foreach (XmlNodeCM removedLinkNode in removedLinkNodes)
                    {
                        linksToNode[schemaElement].Remove(removedLinkNode);
                    }
                }
            }

            RemoveAllChildrenHelper(node, false);
            // Cleanup of nodes without a document parent runs last, after every removal above.
            CleanNodesWithoutDocumentParent();
        }
    }


}
