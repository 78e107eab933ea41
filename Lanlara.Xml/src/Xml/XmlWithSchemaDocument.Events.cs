/*
 * Prepares dictionary records for database storage, saves one record to the database, writes a
 * file that merges this document's file with records from another document, and strips partial
 * nodes. It also holds the document's event subscriptions and the protected Fire methods that
 * raise them. PrepareToSaveForDB runs a fixed sequence of passes over one node tree. SaveNodeToDB
 * and SaveMerged turn anchors into records through GetDictionaryRecord, and SaveMerged also
 * consumes the shared changedAnchors and removedAnchors collections. Every event has a private
 * backing delegate that is updated with a lock-free compare-and-swap loop. Each Fire method does
 * nothing while enableEvents is false, and it logs any handler exception instead of letting it
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Lanlara.DB;
using Lanlara.LogRoute;

namespace Lanlara.Xml
{
    public partial class XmlWithSchemaDocument
    {
        /// <summary>
        /// Подготовка для записи в БД
        /// </summary>
        /// <param name="node"></param>
        /// <param name="nodeSchema"></param>
        private void PrepareToSaveForDB(XmlNodeCM node, XmlSchemaElement nodeSchema)
        {
            // Обработать элементы с признаком LanlaraEditedExternally
            ProcessExternalEditingValues(node, false);

            // Cleaning runs after the externally edited values have been processed and before
            // nested records are collapsed to anchors. Each pass here works on the tree the
            // previous pass left, so reordering them changes what each pass sees.
            CleanNodeInternal(node, nodeSchema);

            // Заменить все вложенные записи в словарях на их якоря
            // в ситуации - Атрибуты, Свойства, Параметры устройств
            ReplaceSubdictionariesNodes(node, nodeSchema);

            // Index processing runs on the tree after subdictionary records have already been
            // replaced by their anchors, so it does not see those nested records.
            ProcessIndexesInternal(node, nodeSchema, true);

            #region Установить атрибут xml:space – "preserve" вместо атрибута Lanlara:AllowSpaces

            // The last argument true is passed to GetNodesWithSchemaAttribute for every element
            // carrying Lanlara:AllowSpaces in the schema.
            List<XmlNodeCM> lanlaraAllowSpaceElementsList = GetNodesWithSchemaAttribute(node, "Lanlara:AllowSpaces", true);

            // Each element whose schema carries Lanlara:AllowSpaces gets the standard
            // xml:space="preserve" attribute, which tells XML readers that whitespace inside that
            // element is significant.
            foreach (XmlNodeCM childNode in lanlaraAllowSpaceElementsList)
            {
                // Nodes that are not attached to a document are skipped and get no attribute.
                if (childNode.OwnerDocument != null)
                {
                    AddXmlAttribute(childNode, "xml:space", "preserve");
                }
            }

            #endregion Установить атрибут xml:space – "preserve" вместо атрибута Lanlara:AllowSpaces
        }

        /// <summary>
        /// Сохранение записи из дерева подразделения в БД
        /// </summary>
        /// <param name="anc"></param>
        /// <param name="userName">Имя текущего пользователя</param>
        /// <param name="checkIdentity">Should check uniqueness of modyfied nodes with DB</param>
        /// <param name="saveReferences">если false, ссыдлки не передаються и справочники они не обновляют ссылки</param>
        /// <returns>Return true - success</returns>
        public bool SaveNodeToDB(CAnchor anc, string userName = null, bool checkIdentity = true, bool saveReferences = true)
        {
            // Stays false on every path except the one where at least one database record was
            // built and database.SaveNode returned without throwing.
            bool result = false;
            // Any exception is logged and swallowed, so callers see only a false result and never
            // an exception.
            try
            {
                // Получение записи из справочника
                XmlNodeCM dictionaryRecordToSave = GetDictionaryRecord(anc);
                // Получение всего квалификатора
                XmlNodeCM dictionaryToSave = GetDictionaryForNode(dictionaryRecordToSave);

                // An anchor that resolves to no record, or a record with no enclosing dictionary,
                // ends the method with false and touches nothing in the database.
                if (dictionaryRecordToSave != null &&     // запись должна существовать в справочнике
                    dictionaryToSave != null)             // квалификатор должен существовать в документе
                {
                    // The helper fills both lists. Only their first entries are used below.
                    List<ConfigDBRecord> dbRecords = new List<ConfigDBRecord>();
                    List<LinksInfo> dbLinks = new List<LinksInfo>();

                    // The anchor goes in as a one-element list. The checkIdentity flag is passed
                    // inverted at this position.
                    SaveToDBPrepareListHelper(new UniqueList<CAnchor> { anc }, dictionaryToSave, dbRecords, dbLinks, true, !checkIdentity, null);

                    // If the helper produced no records for this anchor, nothing is sent and the
                    // result stays false.
                    if (dbRecords.Count > 0)
                    {
                        ReferencesInfo referencesInfo = null;

                        // Ссылки необходимо передавать только в случае передачи из DV в БД,
                        // передача из ПК в БД данные о ссылках не должны передаваться, иначе БД будет производить лишнии проверки.
                        // Например, используется xcdv_CheckIdentity для получения GOTONODE
                        if (saveReferences)
                        {
                            // The record is looked up again by the same anchor. It is non-null
                            // here, because the outer condition already required
                            // dictionaryRecordToSave to exist.
                            XmlNodeCM dictionaryRecord_1 = GetDictionaryRecord(anc);
                            XmlSchemaElement dictionaryRecordSchema_1 = GetSchemaElement(dictionaryRecord_1);
                            if (dictionaryRecord_1 != null && dictionaryRecordSchema_1 != null)
                            {
                                // referencesInfo remains null when saveReferences is false or when
                                // the record has no schema element. In that case SaveNode receives
                                // no reference data.
                                referencesInfo = GetReferencesInfo(dictionaryRecord_1, dictionaryRecordSchema_1);
                            }
                        }

                        // Only the first prepared record gets the identity-check flag and the user
                        // name, and only that record is passed to SaveNode. Any further records
                        // the helper produced are not saved by this call.
                        dbRecords[0].checkIdentity = checkIdentity;
                        dbRecords[0].userName = userName;

                        // The first link entry accompanies the record. When the helper produced no
                        // links, null is passed instead.
                        database.SaveNode(dbRecords[0], referencesInfo, dbLinks.Count > 0 ? dbLinks[0] : null);
                        // Success is set only after SaveNode returns. An exception thrown inside
                        // SaveNode skips this line and leaves the result false.
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>Save document file, merged with external modifications</summary>
        /// <param name="doc">modified document</param>
        /// <param name="fileName">merged file name</param>
        public void SaveMerged(XmlWithSchemaDocument doc, string fileName)
        {
            // Runs only for file-backed documents. For a database-backed document the method
            // writes nothing and creates no file.
            if (!isDataBase)
            {
                // Streams this document's own file at XmlPath and writes the merged result to
                // fileName as UTF-8. The other document, doc, supplies only replacement records.
                using (XmlTextReader xmlReader = new XmlTextReader(XmlPath))
                using (XmlTextWriter xmlWriter = new XmlTextWriter(fileName, Encoding.UTF8))
                {
                    // With no resolver, the reader does not fetch external DTDs or entities while
                    // copying.
                    xmlReader.XmlResolver = null;
                    // Insignificant whitespace between elements is dropped, so the reads below
                    // land on element nodes rather than indentation text.
                    xmlReader.WhitespaceHandling = WhitespaceHandling.Significant;
                    // The output is re-indented with one tab per level, independent of the source
                    // file's layout.
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlWriter.Indentation = 1;
                    xmlWriter.IndentChar = '\t';

                    // MoveToContent passes a leading XML declaration or comment, such as the one
                    // Save writes, so the reader stands on the root element.
                    xmlReader.Read(); xmlReader.MoveToContent(); // ConveyorsArrangement
                    // The reader now stands on the root element. Its name and attributes are
                    // copied, and the loop below fills in its content.
                    xmlWriter.WriteStartElement(xmlReader.LocalName);
                    // Passing false means only attributes present in the source are written, not
                    // defaults supplied by a DTD.
                    xmlWriter.WriteAttributes(xmlReader, false); // copy root attributes
                    // Moves from the root element to its first child section.
                    xmlReader.Read();

                    // Each iteration copies one section (a direct child of the root) and stops at
                    // the root's end tag or at the end of input.
                    while (!xmlReader.EOF && xmlReader.NodeType != XmlNodeType.EndElement)
                    { // read all root children

                        // The subtree reader limits reading to the current section. When it is
                        // disposed, the outer reader is left on that section's end tag, or on the
                        // section itself if it is empty.
                        using (XmlReader rootChild = xmlReader.ReadSubtree())
                        {   // (Devices, Plans ...)

                            // The first Read on a subtree reader positions it on the section
                            // element itself.
                            rootChild.Read();       // read current root child (Devices, Plans ...)
                            xmlWriter.WriteStartElement(rootChild.LocalName); // write current root child
                            xmlWriter.WriteAttributes(rootChild, false); // copy node attributes
                            // Moves inside the section to its first record. For an empty section
                            // such as <Plans/>, this Read reaches the end of the subtree and EOF
                            // becomes true.
                            rootChild.Read();

                            // Empty sections skip both the record copy and the pass that appends
                            // changed records. They are written as an empty element.
                            if (!rootChild.EOF)
                            {
                                // Each pass handles one record of the section. The loop condition
                                // advances past the record and stops at the section's end tag.
                                do
                                {// read all childs for curent root child

                                    // A nested subtree reader confines the work to one record, so
                                    // Skip and WriteNode cannot run past the record's end.
                                    using (XmlReader rootChildChild = rootChild.ReadSubtree())
                                    {
                                        rootChildChild.Read();

                                        // The record's identity comes from its Anchor attribute on
                                        // disk. That anchor is used both to look up the record in
                                        // doc and to check the shared anchor lists.
                                        CAnchor anc = CAnchor.CreateNew(rootChildChild.GetAttribute("Anchor"));
                                        // The lookup is made in the other document, not in this
                                        // one. A hit means doc holds its own version of this
                                        // record.
                                        XmlNodeCM rootChildChildMerged = doc.GetDictionaryRecord(anc);

                                        // When doc holds the record, doc's in-memory version
                                        // replaces the one on disk. Otherwise the on-disk record
                                        // is kept or dropped according to removedAnchors.
                                        if (rootChildChildMerged != null)
                                        {
                                            // Was modified in doc
                                            XPathNavigator rootChildChildMergedNavigator = rootChildChildMerged.CreateNavigator();
                                            // Writes doc's version of the record through an XPath
                                            // navigator, without DTD default attributes.
                                            xmlWriter.WriteNode(rootChildChildMergedNavigator, false);
                                            // The on-disk copy of the record is consumed without
                                            // being written, so it does not appear twice in the
                                            // output.
                                            rootChildChild.Skip();

                                            // The anchor is dropped from this document's
                                            // changedAnchors because the record has already been
                                            // written in place. Otherwise the append pass below
                                            // would write it a second time.
                                            if (changedAnchors.Contains(anc))
                                                changedAnchors.Remove(anc);
                                        }
                                        else
                                        {
                                            // Was not modified in doc
                                            if (removedAnchors.Contains(anc))
                                            {
                                                // An anchor listed in removedAnchors is left out of
                                                // the merged file entirely.
                                                rootChildChild.Skip(); // record was removed
                                            }
                                            else
                                            {
                                                // A record that is neither replaced nor removed is
                                                // copied from disk unchanged.
                                                xmlWriter.WriteNode(rootChildChild, false); // record was not modified
                                            }
                                        }
                                    }

                                } while (rootChild.Read() && rootChild.NodeType != XmlNodeType.EndElement);

                                // Anchors still in changedAnchors at this point had no matching
                                // record on disk in this section. Those whose record belongs to
                                // this section are appended at its end.
                                if (changedAnchors.Count > 0)
                                {
                                    // The index loop removes entries as it goes. The decrement
                                    // below keeps the loop from skipping an element after a
                                    // removal.
                                    for (int i = 0; i < changedAnchors.Count; i++)
                                    {
                                        // Unlike the lookup above, this uses this document's
                                        // GetDictionaryRecord, so appended records come from this
                                        // document's tree.
                                        XmlNodeCM node = GetDictionaryRecord(changedAnchors[i]);
                                        // A record is appended only when its parent element has
                                        // the same name as the section being written. For example,
                                        // if changedAnchors holds A under Devices and B under
                                        // Plans, A is appended while Devices is written and B
                                        // stays in the list for Plans.
                                        if (node != null && node.ParentNode != null &&
                                            node.ParentNode.Name == rootChild.LocalName)
                                        {
                                            // The record is appended after every record copied
                                            // from disk in this section.
                                            xmlWriter.WriteNode(node.CreateNavigator(), false);
                                            // With list [A, B] and A written at i = 0, removing A
                                            // shifts B to index 0. The decrement makes i equal -1,
                                            // so the loop's increment returns to 0 and B is
                                            // examined next.
                                            changedAnchors.Remove(changedAnchors[i]);
                                            i--;
                                        }

                                    }
                                }
                            }

                            // Closes the section element in the output whether or not it had
                            // records.
                            xmlWriter.WriteEndElement(); // end root child
                            // For a non-empty section, the subtree reader is still on the
                            // section's end tag and consumes it here. An empty section is already
                            // at EOF.
                            if (!rootChild.EOF)
                                rootChild.ReadEndElement(); // end root child
                        }

                        // After the subtree reader is disposed, this Read advances the outer
                        // reader past the section to the next root child or to the root's end tag.
                        xmlReader.Read();
                    }
                }
            }
        }

        /// <summary>
        /// Walks every section under doc's root element and removes each element child that
        /// IsPartialNode reports. Whitespace, comments and other non-element children are left in
        /// place.
        /// </summary>
        protected static void RemovePartialNodes(XmlWithSchemaDocument doc)
        {
            // A document without a root element is left untouched.
            if (doc.Xml.DocumentElement != null)
                foreach (XmlNodeCM child in doc.Xml.DocumentElement.ChildNodes)
                {
                    // Sections with no children have nothing to inspect.
                    if (child.HasChildNodes == true)
                    {
                        // The records are walked manually by sibling links instead of by
                        // enumeration, because nodes are removed during the walk.
                        XmlNodeCM childOf = child.FirstChild;
                        while (childOf != null)
                        {
                            // Set to false only when the walk must restart at the new first child.
                            // In that case the current node has not been examined yet and must not
                            // be skipped.
                            bool isIncrement = true;
                            // Only element nodes are tested. The walk passes over text and comment
                            // nodes without checking them.
                            if (childOf.NodeType == XmlNodeType.Element && IsPartialNode(childOf))
                            {
                                // The previous sibling is saved before removal, because the
                                // removed node's NextSibling no longer leads back into the list.
                                XmlNodeCM previousNode = childOf.PreviousSibling;
                                // Removal goes through the document's RemoveChildNode rather than
                                // the raw DOM call, with false as its last argument.
                                doc.RemoveChildNode(child, childOf, false);

                                // Resuming from the previous sibling means the NextSibling step
                                // below lands on the node that followed the removed one. For
                                // children [P1, R, P2] with P1 and P2 partial: P1 has no previous
                                // sibling, so the walk restarts at R. R is kept and the walk moves
                                // on to P2. P2 is removed and the walk resumes at R, whose next
                                // sibling is null, so the walk ends.
                                if (previousNode != null)
                                    childOf = previousNode;
                                else
                                {
                                    // The removed node was first, so the new first child has not
                                    // been examined and the walk restarts there without advancing.
                                    childOf = child.FirstChild;
                                    isIncrement = false;
                                }
                            }
                            // Advances to the next sibling unless the walk has just restarted at
                            // the first child.
                            if (isIncrement)
                                childOf = childOf.NextSibling;
                        }

                    }
                }
        }
        #region Events

        /// <summary>
        /// Backing delegates for the events below. A field is null while it has no subscribers, and
        /// the Fire methods test for null before invoking it.
        /// </summary>
        private NodeAddingRemovingHandler nodeInserting;
        private NodeAddRemoveHandler nodeInserted;
        private NodeAddingRemovingHandler nodeRemoving;
        private NodeAddRemoveHandler nodeRemoved;
        private NodeChangingHandler nodeChanging;
        private NodeChangedHandler nodeChanged;
        private NodePartialLoadedHandler nodePartialLoaded;
        private NodeFreePartialLoadedHandler nodeFreePartialLoaded;
        private ReferenceChangingHandler referenceChanging;
        private ReferenceChangedHandler referenceChanged;
        private ReferenceAddingRemovingHandler referenceInserting;
        private ReferenceAddingRemovingHandler referenceRemoving;
        private ReferenceAddRemoveHandler referenceInserted;
        private ReferenceAddRemoveHandler referenceRemoved;
        private DocumentSavingHandler saving;
        private DocumentSavedHandler saved;
        private DocumentClosingHandler closing;
        private NodeUndoingHandler nodeUndoing;
        private NodeUndoHandler nodeUndo;
        private NodeLockedHandler nodeLocked;
        private NodeUnlockedHandler nodeUnlocked;
        private ModifiedChangedHandler modifiedChanged;

        /// <summary>Перед вставкой нового узла</summary>
        public event NodeAddingRemovingHandler NodeInserting
        {
            // The add accessor reads the current list, builds a combined list, and stores it only
            // if the field still holds what was read. If another thread changed the field in
            // between, CompareExchange returns a different value and the loop retries with the new
            // list, so no concurrent subscription is lost.
            add
            {
                NodeAddingRemovingHandler toAdd;
                NodeAddingRemovingHandler original;
                do
                {
                    original = nodeInserting;
                    toAdd = (NodeAddingRemovingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeInserting, toAdd, original) != original);
            }
            // Removal uses the same retry loop. Delegate.Remove returns null when the last handler
            // goes, so the field returns to null. Removing a handler that was never added leaves
            // the list unchanged.
            remove
            {
                NodeAddingRemovingHandler toRemove;
                NodeAddingRemovingHandler original;
                do
                {
                    original = nodeInserting;
                    toRemove = (NodeAddingRemovingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeInserting, toRemove, original) != original);
            }
        }

        /// <summary>После вставки нового узла</summary>
        public event NodeAddRemoveHandler NodeInserted
        {
            // Subscriptions are stored in nodeInserted, using the same compare-and-swap loop as
            // NodeInserting. FireNodeInserted invokes these handlers, with no cancellation.
            add
            {
                NodeAddRemoveHandler toAdd;
                NodeAddRemoveHandler original;
                do
                {
                    original = nodeInserted;
                    toAdd = (NodeAddRemoveHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeInserted, toAdd, original) != original);
            }
            // Retries until the shortened list is stored over the exact list that was read.
            remove
            {
                NodeAddRemoveHandler toRemove;
                NodeAddRemoveHandler original;
                do
                {
                    original = nodeInserted;
                    toRemove = (NodeAddRemoveHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeInserted, toRemove, original) != original);
            }
        }

        /// <summary>Перед удалением узла</summary>
        public event NodeAddingRemovingHandler NodeRemoving
        {
            // Shares the NodeAddingRemovingHandler type with NodeInserting but has its own field,
            // nodeRemoving. FireNodeRemoving lets these handlers cancel a removal.
            add
            {
                NodeAddingRemovingHandler toAdd;
                NodeAddingRemovingHandler original;
                do
                {
                    original = nodeRemoving;
                    toAdd = (NodeAddingRemovingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeRemoving, toAdd, original) != original);
            }
            // Same retry-on-conflict removal as the other accessors. The field becomes null after
            // its last handler is removed.
            remove
            {
                NodeAddingRemovingHandler toRemove;
                NodeAddingRemovingHandler original;
                do
                {
                    original = nodeRemoving;
                    toRemove = (NodeAddingRemovingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeRemoving, toRemove, original) != original);
            }
        }

        /// <summary>После удаления узла</summary>
        public event NodeAddRemoveHandler NodeRemoved
        {
            // Stored in nodeRemoved. FireNodeRemoved calls these handlers with the parent and the
            // removed node.
            add
            {
                NodeAddRemoveHandler toAdd;
                NodeAddRemoveHandler original;
                do
                {
                    original = nodeRemoved;
                    toAdd = (NodeAddRemoveHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeRemoved, toAdd, original) != original);
            }
            // Retries when another thread has changed nodeRemoved between the read and the store.
            remove
            {
                NodeAddRemoveHandler toRemove;
                NodeAddRemoveHandler original;
                do
                {
                    original = nodeRemoved;
                    toRemove = (NodeAddRemoveHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeRemoved, toRemove, original) != original);
            }
        }

        /// <summary>Перед изменением значения узла</summary>
        public event NodeChangingHandler NodeChanging
        {
            // Stored in nodeChanging. These handlers can cancel a value change and can also
            // replace the new value, as FireNodeChanging shows.
            add
            {
                NodeChangingHandler toAdd;
                NodeChangingHandler original;
                do
                {
                    original = nodeChanging;
                    toAdd = (NodeChangingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeChanging, toAdd, original) != original);
            }
            // Same compare-and-swap removal, applied to nodeChanging.
            remove
            {
                NodeChangingHandler toRemove;
                NodeChangingHandler original;
                do
                {
                    original = nodeChanging;
                    toRemove = (NodeChangingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeChanging, toRemove, original) != original);
            }
        }

        /// <summary>После изменения значения узла</summary>
        public event NodeChangedHandler NodeChanged
        {
            // Stored in nodeChanged. FireNodeChanged passes only the changed node to these
            // handlers.
            add
            {
                NodeChangedHandler toAdd;
                NodeChangedHandler original;
                do
                {
                    original = nodeChanged;
                    toAdd = (NodeChangedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeChanged, toAdd, original) != original);
            }
            // Retries until the shortened list replaces the exact list that was read.
            remove
            {
                NodeChangedHandler toRemove;
                NodeChangedHandler original;
                do
                {
                    original = nodeChanged;
                    toRemove = (NodeChangedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeChanged, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Raised by FireNodePartialLoaded with the newly loaded node and the incomplete node it
        /// replaces. Subscriptions use the shared compare-and-swap pattern.
        /// </summary>
        public event NodePartialLoadedHandler NodePartialLoaded
        {
            add
            {
                NodePartialLoadedHandler toAdd;
                NodePartialLoadedHandler original;
                do
                {
                    original = nodePartialLoaded;
                    toAdd = (NodePartialLoadedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodePartialLoaded, toAdd, original) != original);
            }
            // Removal from nodePartialLoaded follows the same retry loop as every other accessor
            // here.
            remove
            {
                NodePartialLoadedHandler toRemove;
                NodePartialLoadedHandler original;
                do
                {
                    original = nodePartialLoaded;
                    toRemove = (NodePartialLoadedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodePartialLoaded, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in nodeFreePartialLoaded, using the same lock-free add and remove
        /// as the other events.
        /// </summary>
        public event NodeFreePartialLoadedHandler NodeFreePartialLoaded
        {
            add
            {
                NodeFreePartialLoadedHandler toAdd;
                NodeFreePartialLoadedHandler original;
                do
                {
                    original = nodeFreePartialLoaded;
                    toAdd = (NodeFreePartialLoadedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeFreePartialLoaded, toAdd, original) != original);
            }
            // A handler not in the list leaves nodeFreePartialLoaded unchanged.
            remove
            {
                NodeFreePartialLoadedHandler toRemove;
                NodeFreePartialLoadedHandler original;
                do
                {
                    original = nodeFreePartialLoaded;
                    toRemove = (NodeFreePartialLoadedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeFreePartialLoaded, toRemove, original) != original);
            }
        }

        /// <summary>Before reference changing</summary>
        public event ReferenceChangingHandler ReferenceChanging
        {
            // Stored in referenceChanging. FireReferenceChanging lets these handlers veto a
            // reference being redirected to a new anchor.
            add
            {
                ReferenceChangingHandler toAdd;
                ReferenceChangingHandler original;
                do
                {
                    original = referenceChanging;
                    toAdd = (ReferenceChangingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceChanging, toAdd, original) != original);
            }
            // Same compare-and-swap removal, applied to referenceChanging.
            remove
            {
                ReferenceChangingHandler toRemove;
                ReferenceChangingHandler original;
                do
                {
                    original = referenceChanging;
                    toRemove = (ReferenceChangingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceChanging, toRemove, original) != original);
            }
        }

        /// <summary>After reference changing</summary>
        public event ReferenceChangedHandler ReferenceChanged
        {
            // Stored in referenceChanged. FireReferenceChanged passes the reference node and its
            // new anchor.
            add
            {
                ReferenceChangedHandler toAdd;
                ReferenceChangedHandler original;
                do
                {
                    original = referenceChanged;
                    toAdd = (ReferenceChangedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceChanged, toAdd, original) != original);
            }
            // Retries on a concurrent change to referenceChanged.
            remove
            {
                ReferenceChangedHandler toRemove;
                ReferenceChangedHandler original;
                do
                {
                    original = referenceChanged;
                    toRemove = (ReferenceChangedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceChanged, toRemove, original) != original);
            }
        }

        /// <summary>Before reference inserting</summary>
        public event ReferenceAddingRemovingHandler ReferenceInserting
        {
            // Shares its handler type with ReferenceRemoving but has a separate field.
            // FireReferenceInserting can cancel an insertion.
            add
            {
                ReferenceAddingRemovingHandler toAdd;
                ReferenceAddingRemovingHandler original;
                do
                {
                    original = referenceInserting;
                    toAdd = (ReferenceAddingRemovingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceInserting, toAdd, original) != original);
            }
            // Removal from referenceInserting retries until the store succeeds.
            remove
            {
                ReferenceAddingRemovingHandler toRemove;
                ReferenceAddingRemovingHandler original;
                do
                {
                    original = referenceInserting;
                    toRemove = (ReferenceAddingRemovingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceInserting, toRemove, original) != original);
            }
        }

        /// <summary>Before reference removing</summary>
        public event ReferenceAddingRemovingHandler ReferenceRemoving
        {
            // Kept in referenceRemoving and raised by FireReferenceRemoving, whose handlers can
            // cancel the removal.
            add
            {
                ReferenceAddingRemovingHandler toAdd;
                ReferenceAddingRemovingHandler original;
                do
                {
                    original = referenceRemoving;
                    toAdd = (ReferenceAddingRemovingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceRemoving, toAdd, original) != original);
            }
            // Same retry loop as the other remove accessors. The field becomes null after the last
            // handler is removed.
            remove
            {
                ReferenceAddingRemovingHandler toRemove;
                ReferenceAddingRemovingHandler original;
                do
                {
                    original = referenceRemoving;
                    toRemove = (ReferenceAddingRemovingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceRemoving, toRemove, original) != original);
            }
        }

        /// <summary>After reference inserting</summary>
        public event ReferenceAddRemoveHandler ReferenceInserted
        {
            // Kept in referenceInserted. FireReferenceInserted passes the inserted reference and
            // its anchor.
            add
            {
                ReferenceAddRemoveHandler toAdd;
                ReferenceAddRemoveHandler original;
                do
                {
                    original = referenceInserted;
                    toAdd = (ReferenceAddRemoveHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceInserted, toAdd, original) != original);
            }
            // Retries when referenceInserted changes during the update.
            remove
            {
                ReferenceAddRemoveHandler toRemove;
                ReferenceAddRemoveHandler original;
                do
                {
                    original = referenceInserted;
                    toRemove = (ReferenceAddRemoveHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceInserted, toRemove, original) != original);
            }
        }

        /// <summary>After reference removing</summary>
        public event ReferenceAddRemoveHandler ReferenceRemoved
        {
            // Kept in referenceRemoved. FireReferenceRemoved passes the removed reference and its
            // anchor.
            add
            {
                ReferenceAddRemoveHandler toAdd;
                ReferenceAddRemoveHandler original;
                do
                {
                    original = referenceRemoved;
                    toAdd = (ReferenceAddRemoveHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceRemoved, toAdd, original) != original);
            }
            // Same compare-and-swap removal, applied to referenceRemoved.
            remove
            {
                ReferenceAddRemoveHandler toRemove;
                ReferenceAddRemoveHandler original;
                do
                {
                    original = referenceRemoved;
                    toRemove = (ReferenceAddRemoveHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref referenceRemoved, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in saving, using the shared lock-free add and remove.
        /// </summary>
        public event DocumentSavingHandler Saving
        {
            add
            {
                DocumentSavingHandler toAdd;
                DocumentSavingHandler original;
                do
                {
                    original = saving;
                    toAdd = (DocumentSavingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref saving, toAdd, original) != original);
            }
            // Removal retries until saving holds the shortened list.
            remove
            {
                DocumentSavingHandler toRemove;
                DocumentSavingHandler original;
                do
                {
                    original = saving;
                    toRemove = (DocumentSavingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref saving, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in saved, updated by the same compare-and-swap loop.
        /// </summary>
        public event DocumentSavedHandler Saved
        {
            add
            {
                DocumentSavedHandler toAdd;
                DocumentSavedHandler original;
                do
                {
                    original = saved;
                    toAdd = (DocumentSavedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref saved, toAdd, original) != original);
            }
            // Same retry-on-conflict removal, applied to saved.
            remove
            {
                DocumentSavedHandler toRemove;
                DocumentSavedHandler original;
                do
                {
                    original = saved;
                    toRemove = (DocumentSavedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref saved, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Stored in closing. FireDocumentClosing lets these handlers cancel closing the document.
        /// </summary>
        public event DocumentClosingHandler Closing
        {
            add
            {
                DocumentClosingHandler toAdd;
                DocumentClosingHandler original;
                do
                {
                    original = closing;
                    toAdd = (DocumentClosingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref closing, toAdd, original) != original);
            }
            // Removal from closing retries until the store succeeds.
            remove
            {
                DocumentClosingHandler toRemove;
                DocumentClosingHandler original;
                do
                {
                    original = closing;
                    toRemove = (DocumentClosingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref closing, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in nodeUndoing, with the same lock-free accessors as the other
        /// events.
        /// </summary>
        public event NodeUndoingHandler NodeUndoing
        {
            add
            {
                NodeUndoingHandler toAdd;
                NodeUndoingHandler original;
                do
                {
                    original = nodeUndoing;
                    toAdd = (NodeUndoingHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeUndoing, toAdd, original) != original);
            }
            // Same compare-and-swap removal, applied to nodeUndoing.
            remove
            {
                NodeUndoingHandler toRemove;
                NodeUndoingHandler original;
                do
                {
                    original = nodeUndoing;
                    toRemove = (NodeUndoingHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeUndoing, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in nodeUndo, updated by the shared retry loop.
        /// </summary>
        public event NodeUndoHandler NodeUndo
        {
            add
            {
                NodeUndoHandler toAdd;
                NodeUndoHandler original;
                do
                {
                    original = nodeUndo;
                    toAdd = (NodeUndoHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeUndo, toAdd, original) != original);
            }
            // Retries on a concurrent change to nodeUndo.
            remove
            {
                NodeUndoHandler toRemove;
                NodeUndoHandler original;
                do
                {
                    original = nodeUndo;
                    toRemove = (NodeUndoHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeUndo, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in nodeLocked, using the same lock-free pattern.
        /// </summary>
        public event NodeLockedHandler NodeLocked
        {
            add
            {
                NodeLockedHandler toAdd;
                NodeLockedHandler original;
                do
                {
                    original = nodeLocked;
                    toAdd = (NodeLockedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeLocked, toAdd, original) != original);
            }
            // Same retry-on-conflict removal, applied to nodeLocked.
            remove
            {
                NodeLockedHandler toRemove;
                NodeLockedHandler original;
                do
                {
                    original = nodeLocked;
                    toRemove = (NodeLockedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeLocked, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in nodeUnlocked, updated with compare-and-swap.
        /// </summary>
        public event NodeUnlockedHandler NodeUnlocked
        {
            add
            {
                NodeUnlockedHandler toAdd;
                NodeUnlockedHandler original;
                do
                {
                    original = nodeUnlocked;
                    toAdd = (NodeUnlockedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeUnlocked, toAdd, original) != original);
            }
            // Removal from nodeUnlocked retries until the shortened list is stored.
            remove
            {
                NodeUnlockedHandler toRemove;
                NodeUnlockedHandler original;
                do
                {
                    original = nodeUnlocked;
                    toRemove = (NodeUnlockedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref nodeUnlocked, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Subscriptions are kept in modifiedChanged, using the same lock-free add and remove as
        /// every other event in this class.
        /// </summary>
        public event ModifiedChangedHandler ModifiedChanged
        {
            add
            {
                ModifiedChangedHandler toAdd;
                ModifiedChangedHandler original;
                do
                {
                    original = modifiedChanged;
                    toAdd = (ModifiedChangedHandler)Delegate.Combine(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref modifiedChanged, toAdd, original) != original);
            }
            // Same compare-and-swap removal. The field returns to null once its last handler is
            // removed.
            remove
            {
                ModifiedChangedHandler toRemove;
                ModifiedChangedHandler original;
                do
                {
                    original = modifiedChanged;
                    toRemove = (ModifiedChangedHandler)Delegate.Remove(original, value);
                }
                while (System.Threading.Interlocked.CompareExchange(ref modifiedChanged, toRemove, original) != original);
            }
        }

        /// <summary>
        /// Fire DocumentClosing event
        /// </summary>
        /// <returns></returns>
        protected bool FireDocumentClosing()
        {
            // Returns false only when a handler sets Cancel. A handler that throws is logged, and
            // closing proceeds with true.
            try
            {
                // With events disabled or no subscribers, closing is allowed without creating any
                // arguments.
                if (enableEvents && closing != null)
                {
                    // All subscribed handlers share this one args object, so a later handler sees
                    // and can overwrite Cancel as set by an earlier one.
                    DocumentClosingHandlerArgs args = new DocumentClosingHandlerArgs();
                    closing(args);
                    // Cancel is read once, after the last handler has run. If a handler throws,
                    // later handlers in the list are not called and this check is skipped.
                    if (args.Cancel) return false; // Event was cancelled
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Fires NodeInserting event
        /// </summary>
        /// <param name="parentNode">Родительский узел</param>
        /// <param name="node">Вставляемый узел</param>
        /// <returns>Возвращает true если действие не отменяется</returns>
        protected bool FireNodeInserting(XmlNodeCM parentNode, XmlNodeCM node)
        {
            // Returns true unless a handler sets Cancel. An exception from a handler counts as
            // approval.
            try
            {
                // Disabled events or an empty subscriber list mean the insertion always proceeds.
                if (enableEvents && nodeInserting != null)
                {
                    // Handlers receive both the node and its intended parent. The parent is passed
                    // even though the node is not yet attached.
                    NodeAddingRemovingHandlerArgs args = new NodeAddingRemovingHandlerArgs { Node = node, ParentNode = parentNode };
                    nodeInserting(args);
                    // The value of Cancel left after every handler has run decides whether the
                    // caller goes on with the insertion.
                    if (args.Cancel) return false; // Event was cancelled
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Fires ReferenceInserting event
        /// </summary>
        /// <param name="referencesCollection"></param>
        /// <param name="reference"></param>
        /// <param name="anchor"></param>
        /// <returns>Возвращает true если действие не отменяется</returns>
        protected bool FireReferenceInserting(XmlNodeCM referencesCollection, XmlNodeCM reference, CAnchor anchor)
        {
            // Same contract as FireNodeInserting, for a reference node entering a references
            // collection. The anchor it points to is passed along.
            try
            {
                if (enableEvents && referenceInserting != null)
                {
                    ReferenceAddingRemovingHandlerArgs args = new ReferenceAddingRemovingHandlerArgs(referencesCollection, reference, anchor);
                    referenceInserting(args);
                    // A true Cancel tells the caller to skip inserting the reference.
                    if (args.Cancel) return false; // Event was cancelled
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Fires NodeRemoving event
        /// </summary>
        /// <param name="parentNode">Родительский узел</param>
        /// <param name="node">Удаляемый узел</param>
        /// <returns>Возвращает true если действие не отменяется</returns>
        protected bool FireNodeRemoving(XmlNodeCM parentNode, XmlNodeCM node)
        {
            // Same pattern for removals. Any handler can veto by setting Cancel, and a throwing
            // handler does not veto.
            try
            {
                if (enableEvents && nodeRemoving != null)
                {
                    NodeAddingRemovingHandlerArgs args = new NodeAddingRemovingHandlerArgs { Node = node, ParentNode = parentNode };
                    nodeRemoving(args);
                    // The caller uses this false result to leave the node in place.
                    if (args.Cancel) return false; // Event was cancelled
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Fires ReferenceRemoving event
        /// </summary>
        /// <param name="referencesCollection"></param>
        /// <param name="reference"></param>
        /// <returns>Возвращает true если действие не отменяется</returns>
        protected bool FireReferenceRemoving(XmlNodeCM referencesCollection, XmlNodeCM reference, CAnchor anchor)
        {
            // Vetoable notice before a reference leaves its collection. The anchor the reference
            // points to is passed to handlers.
            try
            {
                if (enableEvents && referenceRemoving != null)
                {
                    ReferenceAddingRemovingHandlerArgs args = new ReferenceAddingRemovingHandlerArgs(referencesCollection, reference, anchor);
                    referenceRemoving(args);
                    // A true Cancel keeps the reference in its collection.
                    if (args.Cancel) return false; // Event was cancelled
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Fires ReferenceChanging event
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="newRecord"></param>
        /// <param name="currentAnchorRef"></param>
        /// <param name="newAnchorRef"></param>
        /// <returns>Возвращает true если действие не отменяется</returns>
        protected bool FireReferenceChanging(XmlNodeCM reference, XmlNodeCM newRecord, CAnchor currentAnchorRef, CAnchor newAnchorRef)
        {
            // Handlers see the reference node, the record it would point to, and both the current
            // and the new anchor, so they can judge the change before it happens.
            try
            {
                if (enableEvents && referenceChanging != null)
                {
                    ReferenceChangingHandlerArgs args = new ReferenceChangingHandlerArgs(reference, newRecord, currentAnchorRef, newAnchorRef);
                    referenceChanging(args);
                    // A true Cancel keeps the reference pointing at its current anchor.
                    if (args.Cancel) return false; // Event was cancelled
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Fires ReferenceChanged event
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="newAnchorRef"></param>
        protected void FireReferenceChanged(XmlNodeCM reference, CAnchor newAnchorRef)
        {
            // Notification only: there is nothing to cancel, and handler exceptions are logged.
            try
            {
                if (enableEvents && referenceChanged != null)
                    referenceChanged(reference, newAnchorRef);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Fires NodeInserted event
        /// </summary>
        /// <param name="parentNode">Родительский узел</param>
        /// <param name="node">Вставленный узел</param>
        protected void FireNodeInserted(XmlNodeCM parentNode, XmlNodeCM node)
        {
            // Called after an insertion. It returns nothing, so handlers cannot affect the
            // operation that already happened.
            try
            {
                if (enableEvents && nodeInserted != null)
                    nodeInserted(parentNode, node);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Fires ReferenceInserted event
        /// </summary>
        /// <param name="reference"></param>
        protected void FireReferenceInserted(XmlNodeCM reference, CAnchor anchor)
        {
            // Post-insertion notice for a reference, with the anchor it points to.
            try
            {
                if (enableEvents && referenceInserted != null)
                    referenceInserted(reference, anchor);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Fires NodeRemoved event
        /// </summary>
        /// <param name="parentNode">Родительский узел</param>
        /// <param name="node">Удаляемый узел</param>
        protected void FireNodeRemoved(XmlNodeCM parentNode, XmlNodeCM node)
        {
            // Post-removal notice. Handlers receive the former parent alongside the removed node.
            try
            {
                if (enableEvents && nodeRemoved != null)
                    nodeRemoved(parentNode, node);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Fires ReferenceRemoved event
        /// </summary>
        /// <param name="reference"></param>
        protected void FireReferenceRemoved(XmlNodeCM reference, CAnchor anchor)
        {
            // Post-removal notice for a reference and its anchor. Exceptions are logged.
            try
            {
                if (enableEvents && referenceRemoved != null)
                    referenceRemoved(reference, anchor);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Fires NodeChanging event
        /// </summary>
        /// <param name="node">Изменяемый узел</param>
        /// <param name="newValue">Новое значение узла, может быть изменено обработчиком</param>
        /// <returns>Возвращает true если действие не отменяется</returns>
        protected bool FireNodeChanging(XmlNodeCM node, ref string newValue, bool lockNode)
        {
            // Returns false when a handler cancels. In every case where the handlers finish
            // without throwing, newValue has already been updated from the args.
            try
            {
                if (enableEvents && nodeChanging != null)
                {
                    // The proposed value, the node and the lock request go to handlers in one
                    // shared args object, so each handler sees edits made by earlier handlers.
                    NodeChangingHandlerArgs args = new NodeChangingHandlerArgs { NewValue = newValue, Node = node, LockNode = lockNode };
                    nodeChanging(args);
                    // The value is copied back before Cancel is checked, so a handler's
                    // replacement reaches the caller even when the change is cancelled. If a
                    // handler throws, this copy is skipped and newValue keeps the caller's value.
                    newValue = args.NewValue;
                    if (args.Cancel) return false; // Event was cancelled
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Fires NodeChanged event
        /// </summary>
        /// <param name="node">Изменяемый узел</param>
        protected void FireNodeChanged(XmlNodeCM node)
        {
            // Post-change notice that passes only the node. The new value is read from the node
            // itself.
            try
            {
                if (enableEvents && nodeChanged != null)
                    nodeChanged(node);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Fires NodePartialLoaded event
        /// </summary>
        /// <param name="node">Догруженный узел</param>
        /// <param name="oldNode">Старый неполный узел</param>
        protected void FireNodePartialLoaded(XmlNodeCM node, XmlNodeCM oldNode)
        {
            // Notifies handlers that a fuller node has replaced an incomplete one. Both nodes are
            // passed so subscribers can move their references from the old one.
            try
            {
                if (enableEvents && nodePartialLoaded != null)
                    nodePartialLoaded(node, oldNode);
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
            }
        }
        #endregion Events
    }
}
