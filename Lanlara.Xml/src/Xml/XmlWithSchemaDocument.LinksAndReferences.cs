/*
 * Keeps an XML document that is built from an XSD schema consistent as nodes and references
 * change, steered by Lanlara schema attributes. CreateDefaultXmlNode builds elements from schema
 * defaults, and CreateSubNodeByDefault inserts one under a parent. After that insert, identity
 * references (AnchorRef with AnchorIdentity) are bound to dictionary records, Link nodes are
 * recomputed by XPath, and changes are pushed to dependent records. ChangeReference repoints a
 * single reference and ChangeReferencesCollection repoints a whole reference list. Shared maps tie
 * this together: refsToAnchor maps a record anchor to the nodes referring to it, linksToNode maps
 * a schema element to the Link nodes reading from it, and changedAnchors collects the records
 * touched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Lanlara.DB;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml;
using System.Xml.XPath;
using Lanlara.Utils;
using Lanlara.LogRoute;
using System.Text;

namespace Lanlara.Xml
{
    #region DOCUMENT PROCESSING

    public partial class XmlWithSchemaDocument
    {
        #region LOCAL DICTIONARIES

        // Propagates the changes to dependent dictionary records
        // checkParentAnchor: also take the anchor of parent(newNode) into account
        private void ProcessLocalDictionaryChanges(XmlNodeCM parent, XmlNodeCM newNode, string oldValue, bool checkParentAnchor = false)
        {
            // Collects the record anchors of newNode and of each of its ancestors, innermost
            // first. Nodes without an anchor are skipped, and UniqueList keeps each anchor only
            // once. For newNode inside record A inside record B, the list is A, B. If the list is
            // empty, the loop below does nothing and changedAnchors is left untouched.
            UniqueList<CAnchor> recordsToChange = new UniqueList<CAnchor>();
            for (XmlNodeCM node = newNode;  node != null; node = node.ParentNode)
            {
                CAnchor anchor = GetRecordAnchor(node);
                if (anchor.IsEmpty()) continue;
                recordsToChange.Add(anchor);
            }

            // The temp anchor comes from parent, not from newNode. ChangeReference passes the
            // reference as both arguments, so in that call they are the same node.
            CAnchor tempAnchor = this.GetRecordTempAnchor(parent);
            CAnchor anchorRef = GetRecordAnchorRef(newNode, true);
            // Only a caller that sets checkParentAnchor gets the parent's anchor into the
            // propagation; the others pass an empty anchor.
            CAnchor parentAnchor = checkParentAnchor ? GetRecordAnchor(newNode.ParentNode, true) : CAnchor.Empty();
            var newNodeParentSchemaElement = this.GetSchemaElement(newNode.ParentNode);
            // The temp anchor is only checked when one exists and the schema of newNode's parent
            // is not marked Lanlara:Creatable.
            bool checkTempAnchor = !tempAnchor.IsEmpty() && !GetSchemaAttribute(newNodeParentSchemaElement, "Lanlara:Creatable", false);
            // PropagateRecordModificationDelegate can be shared among each node of the array
            PropagateRecordModificationDelegate action = null;
            // Each collected record, from innermost to outermost, is handed to
            // PropagateRecordModification and then marked in changedAnchors. The delegate is built
            // on the first pass and captures parent, oldValue and the anchors computed above, so
            // every record sees identical inputs.
            foreach (CAnchor rc in recordsToChange)
            {
                CAnchor rcTmp = rc;
                if (action == null)
                {
                    action = (n) =>
                    {
                        this.PropagateLocalDictionaryItemChange(n, parent, oldValue, tempAnchor, anchorRef, parentAnchor, checkTempAnchor);
                    };
                }

                this.PropagateRecordModification(rcTmp, action);
                this.changedAnchors.Add(rc);
            }
        }

        // Propagates the removal of a node to the dependent dictionary records
        private void ProcessLocalDictionaryRemoves(XmlNodeCM nodeToRemove)
        {
            // Uses the same ancestor walk as ProcessLocalDictionaryChanges, starting at the node
            // being removed. The removed node's own record and every enclosing record with an
            // anchor are revisited.
            UniqueList<CAnchor> recordsToChange = new UniqueList<CAnchor>();
            for (XmlNodeCM node = nodeToRemove;  node != null; node = node.ParentNode)
            {
                CAnchor anchor = GetRecordAnchor(node);
                if (anchor.IsEmpty()) continue;       
                recordsToChange.Add(anchor);
            }

            // Here the temp anchor is read from the removed node itself, not from a parent. Apart
            // from the record, it is the only value PropagateDictionaryItemRemove receives.
            CAnchor tempAnchor = this.GetRecordTempAnchor(nodeToRemove);
            // PropagateRecordModificationDelegate can be shared among each node of the array
            PropagateRecordModificationDelegate action = null;
            foreach (CAnchor rc in recordsToChange)
            {
                CAnchor rcTmp = rc;
                if (action == null)
                {
                    action = (n) =>
                    {
                        this.PropagateDictionaryItemRemove(n, tempAnchor);
                    };
                }

                // Propagation runs before the anchor is marked in changedAnchors, the same order
                // used for changes.
                this.PropagateRecordModification(rcTmp, action);
                this.changedAnchors.Add(rc);
            }
        }

        #endregion

        // CREATE UI SUB NODE BY DEFAULT
        //*******************************************************************
        public XmlNodeCM CreateSubNodeByDefault(XmlNodeCM parent, XmlSchemaElement childSchema, string identityPath, string identityValue)
        {
            XmlNodeCM newDefaultChildNode = this.CreateDefaultXmlNode(childSchema, false, 0);

            // Listeners can veto the insertion. On false, nothing is attached to parent and the
            // method returns null.
            bool isOk = this.FireNodeInserting(parent, newDefaultChildNode);

            if (isOk)
            {
                // identityPath is resolved relative to the new node, which is still detached. The
                // same path is resolved in childSchema to find the schema of that identity field.
                XmlNodeCM node = GetNode(newDefaultChildNode, identityPath);
                XmlSchemaElement identityNodeXSD = this.document.GetSchemaChildInternal(childSchema, identityPath);

                // The identity field counts as a reference only when its schema carries both
                // AnchorRef and ComboBoxSelection. Otherwise identityValue is written into it as
                // plain text.
                bool isReferens = this.HasSchemaAttributeInternal(identityNodeXSD, "Lanlara:AnchorRef") && this.HasSchemaAttributeInternal(identityNodeXSD, "Lanlara:ComboBoxSelection");
                if (!isReferens)
                {
                    node.InnerText = identityValue;
                }
                else
                {
                    // node - это идентифицирующий узел у новонайденного докумена
                    // 1. Ищем здесь в this.Xml его словарь по AnchorRef У node,  и получаем список узлов идентифицирующих
                    // 2. Сравниваем в цикле UIName со значением id
                    // 3. RUO найденный ставим в node
                    string anchorRef = this.GetSchemaAttributeInternal(identityNodeXSD, "Lanlara:AnchorRef", null);
                    // Every dictionary record at the AnchorRef path is read from the document
                    // root. Their UI names are computed with the schema found at the same path
                    // from the schema root.
                    List<XmlNodeCM> dictionarys = GetNodes(this.Xml.DocumentElement, anchorRef);
                    XmlSchemaElement identityNodeSchemaUI = this.document.GetSchemaChildInternal(this.SchemaRoot, anchorRef);

                    // The first record whose UI name equals identityValue exactly is bound through
                    // ChangeReference. If none matches, the identity field keeps its default
                    // content.
                    foreach (var dictionaryRecord in dictionarys)
                    {
                        string UIName = this.GetNodeUINameInternal(dictionaryRecord, identityNodeSchemaUI, false);
                        if (UIName == identityValue)
                        {
                            this.ChangeReference(node, dictionaryRecord);
                            break;
                        }
                    }
                }

                {
                    // The parent's text is captured before the insert, so
                    // ProcessLocalDictionaryChanges can pass the old value on to dependent
                    // records.
                    string oldParentValue = parent.InnerText;

                    // Типа заменяем узел по умолчанию... Технология не очень.
                    if (IsContainOnlyOneChild(parent))
                    {
                        // A lone NoItem placeholder is removed before the real child is appended,
                        // so the parent never holds both.
                        if (IsNoItemNode(parent.FirstChild))
                        {
                            this.RemoveChildNode(parent, parent.FirstChild, true);
                        }
                    }

                    parent.AppendChild(newDefaultChildNode);

                    this.LinkNodesWithAnchorIdentity(newDefaultChildNode);
                    this.LinkNodesWithLink(newDefaultChildNode);

                    this.ProcessLocalDictionaryChanges(parent, newDefaultChildNode, oldParentValue);
                    this.AssignNewAutoGeneratedIndexes(newDefaultChildNode, true);
                    this.FireNodeInserted(parent, newDefaultChildNode);

                    this.Modified = true;

                    return newDefaultChildNode;
                }                
            }

            return null;
        }

        // ЭТО НАРЕзКИ: создает Xml элемент полностью из схемы, отдает наружу !выравнивание, всегда точный clone nodes идущих по порядку
        //*****************************************************
        public XmlNodeCM CreateDefaultXmlNode(XmlSchemaElement schemaElement, bool createAsPartial = false, int level = 0)
        {
            XmlNodeCM result;

            // 1. simple type
            XmlSchemaSimpleType ret = CheckSchemaSimpleType(schemaElement);

            if (ret != null)
            {
                result = this.document.CreateElement(schemaElement.Name);
                // The schema's DefaultValue is applied first; the enumeration check below compares
                // against this text.
                if (schemaElement.DefaultValue != null) result.InnerText = schemaElement.DefaultValue;

                if (!createAsPartial) this.AssignNewAutoGeneratedHelper(result, schemaElement, false);

                // For a list type, the facets come from the restriction of its item type, so a
                // list is checked against the enumeration of its items.
                XmlSchemaSimpleTypeRestriction restriction = ret.Content as XmlSchemaSimpleTypeRestriction;
                XmlSchemaSimpleTypeList list = ret.Content as XmlSchemaSimpleTypeList;
                if (list != null) restriction = list.BaseItemType.Content as XmlSchemaSimpleTypeRestriction;
                if (restriction != null)
                {
                    // The first enumeration facet whose value equals the current text replaces
                    // that text with GetEnumerationValueInternal's value for the facet. Other
                    // facets are passed over. The cast requires every facet object to be an
                    // XmlSchemaFacet.
                    foreach (XmlSchemaObject rxo in restriction.Facets)
                    {
                        XmlSchemaFacet xsf = (XmlSchemaFacet) rxo;
                        XmlSchemaEnumerationFacet enumFacet = xsf as XmlSchemaEnumerationFacet;
                        if (enumFacet != null && result.InnerText.Equals(enumFacet.Value))
                        {
                            result.InnerText = this.GetEnumerationValueInternal(enumFacet);
                            break;
                        }
                    }
                }

                if (!createAsPartial)
                {
                    // A Link path is resolved relative to this schema element. The new leaf is
                    // registered in linksToNode under the parent of the schema it points at, so
                    // ChangeLinkedNodes can find it when a node of that parent schema changes.
                    string path = this.GetSchemaAttributeInternal(schemaElement, "Lanlara:Link", null);
                    if (!string.IsNullOrEmpty(path))
                    {
                        XmlSchemaElement linkElement = this.document.GetSchemaChildInternal(schemaElement, path);

                        linkElement = GetSchemaParent(linkElement);
                        
                        if (linkElement != null)
                        {
                            // ContainsKey followed by TryAdd does not replace an existing set; the
                            // indexer then returns whichever set is stored.
                            if (!this.linksToNode.ContainsKey(linkElement)) this.linksToNode.TryAdd(linkElement, new HashSet<XmlNodeCM>());
                            this.linksToNode[linkElement].Add(result);
                        }
                    }
                }
            }
            else // 2. sequence
            {
                XmlSchemaComplexType complex = CheckSchemaComplexType(schemaElement);
                if (complex != null)
                {
                    // A partial build expands children only at level 0; deeper complex elements
                    // fall through to the bare element below.
                    if (!createAsPartial || level < 1)
                    {
                        // Only a sequence particle yields children. A complex type with another
                        // particle, or none, produces an element without children that still gets
                        // the AutoAnchor and ReadOnly handling.
                        var seq = complex.Particle as XmlSchemaSequence;
                        result = this.document.CreateElement(schemaElement.Name);

                        if (seq != null)
                        {
                            foreach (XmlSchemaObject o in seq.Items)
                            {
                                // Each sequence item is cast to XmlSchemaElement, and MinOccurs, a
                                // decimal, is truncated to int.
                                XmlSchemaElement current = (XmlSchemaElement)o;
                                int iMinOccurs = (int)current.MinOccurs;

                                // A required child is built once recursively, then cloned with its
                                // temp attributes for the remaining occurrences. With minOccurs 3,
                                // one child is built; the loop then decrements to 2 and to 1,
                                // adding two clones, and stops at 0.
                                if (iMinOccurs > 0)
                                {
                                    XmlNodeCM newChild = this.CreateDefaultXmlNode(current, createAsPartial, level + 1);

                                    // ReadOnly on the child's schema marks the built child's
                                    // subtree read-only before it is appended and cloned.
                                    if (this.GetSchemaAttributeInternal(current, "Lanlara:ReadOnly", false))
                                    {
                                        SetNodeChildrenReadOnly(newChild, true, false);
                                    }

                                    result.AppendChild(newChild);

                                    while (--iMinOccurs > 0)
                                    {
                                        XmlNodeCM additionalChild = this.CloneNodeWithTempAttributes(newChild);
                                        result.AppendChild(additionalChild);
                                    }
                                }
                                else if (this.HasSchemaAttributeInternal(current, "Lanlara:AnchorRef"))
                                {
                                    result.AppendChild(this.CreateFakeRefCollectionItem(current));
                                }
                            }
                        }

                        // For AutoAnchor elements, temp anchors are assigned across the new
                        // subtree. If the element itself still has none afterwards, a fresh one is
                        // created for it.
                        if (!createAsPartial && this.HasSchemaAttributeInternal(schemaElement, "Lanlara:AutoAnchor"))
                        {
                            this.AssignTempAnchors(result);
                            if (this.GetRecordTempAnchor(result).IsEmpty()) this.SetRecordTempAnchor(result, CAnchor.CreateNew());
                        }

                        if (!createAsPartial && this.GetSchemaAttributeInternal(schemaElement, "Lanlara:ReadOnly", false))
                        {
                            SetNodeChildrenReadOnly(result, true, false);
                        }

                        return result;
                    }
                }

                // Fallback element carrying only a name and the default value. When Name is null,
                // as for an element declared by ref, the local name of RefName is used.
                result = this.document.CreateElement(schemaElement.Name ?? schemaElement.RefName.Name);
                if (schemaElement.DefaultValue != null) result.InnerText = schemaElement.DefaultValue;
            }

            return result;
        }

        // STAGE II: Link nodes with Id attribute on base of Schema attributes :)
        //*****************************************************
        private void LinkNodesWithAnchorIdentity(XmlNodeCM node, bool silentMode = true, int levelOfRecursion = 0, 
                                                 HashSet<string> anchorIdentityNodesNames = null, 
                                                 Dictionary<string, XmlNodeCM> dictionaryEntrys = null)
        {
            // Depth-first walk over element children. The helper runs for each element whose name
            // passes the optional filter. Recursion enters a child only when its first child is an
            // element, so text-only leaves are not descended. In partial mode, partial nodes are
            // not walked at all. When not silent, one progress step is taken per call at recursion
            // depth 0, 10, 20 and so on. dictionaryEntrys is passed down the recursion as a shared
            // cache of dictionaries found so far.
            if (node.HasChildNodes)
            {
                if (this.IsPartialMode && IsPartialNode(node)) return;

                if (!silentMode && levelOfRecursion % 10 == 0) 
                    Progress.Progress_Step();                   
               
                for (XmlNodeCM childNode = node.FirstChild; childNode != null; childNode = childNode.NextSibling)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        if (anchorIdentityNodesNames == null || anchorIdentityNodesNames.Contains(childNode.Name))
                        {
                            this.LinkNodesWithAnchorIdentityHelper(childNode, dictionaryEntrys);
                        }

                        if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                        {
                            this.LinkNodesWithAnchorIdentity(childNode, silentMode, levelOfRecursion + 1, anchorIdentityNodesNames, dictionaryEntrys);
                        }
                    }
                }
            }
        }

        // LINK NODES WITH ANCHOR IDENTITY
        //********************************************************************************************
        private void LinkNodesWithAnchorIdentityHelper(XmlNodeCM childNode, Dictionary<string, XmlNodeCM> dictionaryEntrys)
        {
            // 1. Определяем является ли наш узел ссылочным или содержащим некоторый идентификатор. Идентификатор будет использоваться как ссылка.
            XmlSchemaElement childSchemaUI = this.GetSchemaElement(childNode);
            // Nodes without a schema element are ignored. Binding needs both AnchorRef, the path
            // of the dictionary, and AnchorIdentity, the path relative to this node of the field
            // holding the identity value.
            if (childSchemaUI == null) return;

            string anchorRef = this.GetSchemaAttributeInternal(childSchemaUI, "Lanlara:AnchorRef");
            string anchorIdentity = this.GetSchemaAttributeInternal(childSchemaUI, "Lanlara:AnchorIdentity"); // Определяет поле - идентификатор узла

            // Если путь не заполнен - узел не был определен как ссылочный
            if (!string.IsNullOrEmpty(anchorRef) && !string.IsNullOrEmpty(anchorIdentity))
            {
                string anchorIdentityValue = null;

                XmlNodeCM identityNameNode = GetNode(childNode, anchorIdentity); // Ищем поле - идентификатор в узле (путь-то относительный)
                if (identityNameNode != null) anchorIdentityValue = identityNameNode.InnerText; // Значение узла подстановки

                // A missing or empty identity value is only logged; the lookup continues with that
                // value.
                if (string.IsNullOrEmpty(anchorIdentityValue))
                {
                    Log.Write(string.Format(Messages.Get("MustHaveIdentityForLink"), childSchemaUI.Name));
                }

                string[] adress = null;

                // 2. Ищем словарь в коллекции уже найденных
                XmlNodeCM dictionary;
                bool findInCollection = true;
                // The cache is consulted first. On a miss, the dictionary is looked up at the
                // AnchorRef path in the document, and findInCollection is cleared so a dictionary
                // found this way is cached at step 5.
                if (dictionaryEntrys == null || !dictionaryEntrys.TryGetValue(anchorRef, out dictionary))
                {
                    // 3. Ищем словарь по закладке в файле словарей
                    dictionary = this.GetNode(anchorRef);
                    findInCollection = false;
                }

                //если нет в коллекции и есть база данных, то пробуем найти в базе данных
                if (dictionary == null && isDataBase)
                {
                    // 4. Если словарь не найден, но это БД-формат - ищем сперва запись по ссылке, поднимаем словарь и поднимаем эту запись
                    adress = anchorRef.Split(new char[] { '\\', '/' });

                    CAnchor recordAnchor = GetRecordAnchorRef(childNode, true);
                    /// записей может вообще не быть в childNode, но содрежатся в его атрибутах как y="RecordRef:{00000000-0000-0000-0000-000000000001}"
                    /// это не читается не в схеме asStoredInDB

                    string dictionaryName = adress.Length > 2 ? adress[adress.Length - 2] : null;
                    if (!string.IsNullOrEmpty(dictionaryName) && !recordAnchor.IsEmpty() && this.database.CheckRecordId(dictionaryName, recordAnchor))
                    {
                        XmlNodeCM dictionary_i = GetDictionary(this.Xml, dictionaryName);
                        this.CreateAndLoadNode(dictionary_i, recordAnchor, true);
                    }
                }

                XmlSchemaElement dictionaryNodeSchema = null;
                XmlNodeCM linkNode = null; // Нода - цель ссылки

                // 5. Если словарь найден - ищем объект в словаре по идентификатору
                if (dictionary != null)
                {
                    if (dictionaryEntrys != null && !findInCollection)
                    {
                        dictionaryEntrys.Add(anchorRef, dictionary); // добавляем словарь в коллекцию найденных и пригодных для заполнения
                    }

                    dictionaryNodeSchema = this.GetSchemaElement(dictionary);

                    string dictionaryIdentityPath = this.GetSchemaAttributeInternal(dictionaryNodeSchema, "Lanlara:Identity", null);
                    if (dictionaryIdentityPath != null)
                    {
                        // The record is searched under the dictionary's parent, using the
                        // dictionary schema's name, the dictionary's Identity path split into
                        // segments, and anchorIdentityValue.
                        linkNode = LookForIdentityNode(dictionary.ParentNode, dictionaryNodeSchema.Name,
                                                                null, dictionaryIdentityPath.Split(new char[] { '\\', '/' }), anchorIdentityValue);
                    }
                    else
                    {
                        Log.Write(string.Format(Messages.Get("MustHaveIdentityForLink"), dictionaryNodeSchema.Name));
                    }
                }

                // 6. Если объект не нашелся и это записевой формат - ищем в БД по id
                if (linkNode == null && isDataBase)
                {
                    if (adress == null)
                        adress = anchorRef.Split(new char[] { '\\', '/' });

                    CAnchor recordAnchor = GetRecordAnchorRef(childNode, true);

                    string dictionaryName = adress.Length > 2 ? adress[adress.Length - 2] : null;
                    if (!string.IsNullOrEmpty(dictionaryName) &&
                        !recordAnchor.IsEmpty() &&
                        this.database.GetRecordIdByIdentity(dictionaryName, anchorIdentityValue) == recordAnchor)
                    {
                        XmlNodeCM cached = this.GetDictionaryRecord(recordAnchor);
                        if (cached == null)
                        {
                            XmlNodeCM dictionary_i = GetDictionary(this.Xml, dictionaryName);
                            linkNode = this.CreateAndLoadNode(dictionary_i, recordAnchor, true);
                        }
                        else
                        {
                            linkNode = cached;
                        }
                    }
                }

                // 7. Если ссылка не найдена, попробуем создать дефолтный объект с именем,
                //    чьи key-элементы заполнены InnertText узла ссылки, и поставить ее в качестве цели.
                if (linkNode == null)
                {
                    // As a last resort, a new dictionary record is created with its identity field
                    // set to the value. Its parent path is AnchorRef without the last segment,
                    // plus a trailing slash: Root/Cities/City gives Root/Cities/. When no Identity
                    // path is declared or the insert is vetoed, linkNode stays null and
                    // AnchorLinkFailure is passed to MessagesGUI.ThrowMessage.
                    if (dictionaryNodeSchema == null) dictionaryNodeSchema = this.document.GetSchemaChildInternal(this.documentSchemaRoot, anchorRef);

                    if (adress == null) adress = anchorRef.Split(new char[] { '\\', '/' });

                    StringBuilder sb = new StringBuilder(anchorRef.Length);
                    for (int ip = 0; ip < adress.Length - 1; ip++)
                        sb.Append(adress[ip] + "/");

                    string entryPath = this.GetSchemaAttributeInternal(dictionaryNodeSchema, "Lanlara:Identity", null); // Имя элемента, вводимого пользователем
                    XmlNodeCM parentParent = dictionary == null ? this.GetNode(sb.ToString()) : dictionary.ParentNode;

                    if (entryPath != null)
                        linkNode = this.CreateSubNodeByDefault(parentParent, 
                                                                dictionaryNodeSchema, 
                                                                entryPath,
                                                                anchorIdentityValue);

                    if (linkNode == null) MessagesGUI.ThrowMessage("AnchorLinkFailure");
                }

                // 8. Запоминаем найденную запись за записью, содержащей ссылочный узел
                if (linkNode != null)
                {
                    // The bound record's anchor is remembered under the anchor of the record that
                    // owns the reference, which is the reference node's parent. UniqueList keeps
                    // each linked anchor once per owner.
                    CAnchor ownerAnchor = GetRecordAnchor(childNode.ParentNode);
                    if (!this.createdByAnchorIdentityAnchor.ContainsKey(ownerAnchor))
                    {
                        this.createdByAnchorIdentityAnchor.Add(ownerAnchor, new UniqueList<CAnchor>());
                    }
                    CAnchor linkAnchor = GetRecordAnchor(linkNode);
                    this.createdByAnchorIdentityAnchor[ownerAnchor].Add(linkAnchor);
                }

                // 9. Выполняем создание ссылки - связывание узлов
                this.ChangeReference(childNode, linkNode);
            }
        }

        // SOLVE LINKS
        //********************************************************************************
        private void LinkNodesWithLink(XmlNodeCM node)
        {
            // Computes the Link nodes inside node, then refreshes Link nodes that depend on node
            // itself and on each of its direct element children. Deeper descendants are not passed
            // to ChangeLinkedNodes here.
            this.LinkNodes(node);
            this.ChangeLinkedNodes(node);
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        this.ChangeLinkedNodes(childNode);
                    }
                }
            }
        }

        // LINK NODES
        //********************************************************************
        public void LinkNodes(XmlNodeCM node, HashSet<string> linkElementsNames = null)
        {
            // Follows the same traversal rules as LinkNodesWithAnchorIdentity. In partial mode,
            // partial nodes are skipped. The optional name filter only limits which elements are
            // computed, and recursion continues into any child whose first child is an element.
            if (this.IsPartialMode && IsPartialNode(node)) return;

            for (XmlNodeCM childNode = node.FirstChild; childNode != null; childNode = childNode.NextSibling)
            {
                if (childNode.NodeType == XmlNodeType.Element)
                {
                    if (linkElementsNames == null || linkElementsNames.Contains(childNode.Name))
                    {
                        this.LinkNodesHelper(childNode);
                    }

                    if (childNode.HasChildNodes && childNode.FirstChild.NodeType == XmlNodeType.Element)
                    {
                        this.LinkNodes(childNode, linkElementsNames);
                    }
                }
            }
        }

        // LINK ELEMENTS
        // *****************************************************************
        private void LinkNodesHelper(XmlNodeCM childNode)
        {
            // 1. Определяем является ли наш узел calc и содержит хотяю бы один link у родительской схемы
            XmlSchemaElement childSchemaUI = this.GetSchemaElement(childNode);
            if (childSchemaUI == null) return;
            // Link holds an XPath evaluated with childNode as the context; the cast requires the
            // expression to select a node set.
            string childPath = this.GetSchemaAttributeInternal(childSchemaUI, "Lanlara:Link");

            if (!string.IsNullOrEmpty(childPath))
            {
                XPathNavigator xpathNavigator = childNode.CreateNavigator();
                string link_string = childPath;
                StringBuilder stringBuilder = new StringBuilder();
                int count = 0;

                XPathExpression compiledPath = xpathNavigator.Compile(link_string);
                XPathNodeIterator nodeIterator = (XPathNodeIterator)xpathNavigator.Evaluate(compiledPath);

                if (nodeIterator != null)
                {
                    while (nodeIterator.MoveNext())
                    {
                        // Each selected node contributes its text followed by ';'. childNode is
                        // registered in linksToNode under the parent of that node's schema, so a
                        // later change there reaches it through ChangeLinkedNodes.
                        XmlNodeCM foundNode = nodeIterator.Current != null ? nodeIterator.Current.UnderlyingObject as XmlNodeCM : null;

                        if (foundNode != null)
                        {
                            stringBuilder.Append(foundNode.InnerText);
                            stringBuilder.Append(";");
                            count++;

                            XmlSchemaElement linkElement = this.GetSchemaElement(foundNode);
                            linkElement = GetSchemaParent(linkElement);
                            if (linkElement != null)
                            {
                                if (!this.linksToNode.ContainsKey(linkElement)) this.linksToNode.TryAdd(linkElement, new HashSet<XmlNodeCM>());
                                if (!this.linksToNode[linkElement].Contains(childNode)) this.linksToNode[linkElement].Add(childNode);
                            }
                        }
                    }
                }

                // Several matches: the node shows all values joined, for example A;B; with the
                // trailing separator kept, and is forced to the built-in string type and made
                // read-only. The type is assigned to the schema element object returned by
                // GetSchemaElement, not to the node.
                if (count > 1)
                {
                    XmlSchemaSimpleType stringSimpleType = XmlSchemaType.GetBuiltInSimpleType(XmlTypeCode.String);
                    childSchemaUI.SchemaType = stringSimpleType;
                    SetNodeReadOnly(childNode, true, false);
                }
                else if (count == 1)
                {
                    // One match: the trailing ';' is cut, so A; becomes A. The schema type is
                    // copied from the schema element the Link path names, and the read-only state
                    // follows that element's ReadOnly attribute.
                    XmlSchemaElement existedElement = this.document.GetSchemaChildInternal(childSchemaUI, childPath);

                    stringBuilder.Remove(stringBuilder.Length - 1, 1);
                    childSchemaUI.SchemaType = existedElement.SchemaType;

                    SetNodeReadOnly(childNode, this.GetSchemaAttributeInternal(existedElement, "Lanlara:ReadOnly", false), false);

                }
                else
                {
                    // With no match, the text becomes empty and the node is made read-only.
                    SetNodeReadOnly(childNode, true, false);
                }

                // The joined text overwrites any earlier content on every run.
                childNode.InnerText = stringBuilder.ToString();
            }           
        }

        /// <summary>
        /// Refreshes the dependents of a changed node. Registrations are keyed by the schema
        /// parent, so the node's schema is lifted the same way before the lookup. For each
        /// registered Link node where IsParentOf(node, linked.ParentNode) holds, that Link node's
        /// parent is recomputed with LinkNodes, which covers all Link children under it.
        /// </summary>
        private void ChangeLinkedNodes(XmlNodeCM node)
        {
            XmlSchemaElement nodeSchema = this.GetSchemaElement(node);

            nodeSchema = GetSchemaParent(nodeSchema);

            if (nodeSchema != null && this.linksToNode.ContainsKey(nodeSchema))
            {
                foreach (XmlNodeCM linked in this.linksToNode[nodeSchema])
                {
                    if (IsParentOf(node, linked.ParentNode))
                    {
                        this.LinkNodes(linked.ParentNode);
                    }
                }
            }
        }

        private void ChangeLinkedNode(XmlNodeCM node)
        {
            // Works in the reverse direction of LinkNodesHelper. The node's Link XPath is
            // evaluated with the node as context. Only when it selects exactly one node is the
            // node's inner XML written into that target through SetInnerTextForAnchorRef; zero or
            // several targets change nothing. The attribute is read with GetUserAttribute rather
            // than GetSchemaAttributeInternal.
            string linkAttribute = GetUserAttribute(this.GetSchemaElement(node), "Lanlara:Link");
            if (!string.IsNullOrEmpty(linkAttribute))
            {
                XPathNavigator xpathNavigator = node.CreateNavigator();
                string stringPath = linkAttribute;

                XPathExpression compiledPath = xpathNavigator.Compile(stringPath);
                XPathNodeIterator nodeIterator = (XPathNodeIterator)xpathNavigator.Evaluate(compiledPath);

                List<XmlNodeCM> targets = new List<XmlNodeCM>();
                
                if (nodeIterator != null)
                {
                    while (nodeIterator.MoveNext())
                    {
                        XmlNodeCM foundNode = nodeIterator.Current != null ? nodeIterator.Current.UnderlyingObject as XmlNodeCM : null;

                        if (foundNode != null) targets.Add(foundNode);
                    }
                }

                if (targets.Count == 1)
                {
                    string newReferenceVal = node.InnerXml;
                    foreach (XmlNodeCM target in targets) this.SetInnerTextForAnchorRef(target, newReferenceVal);
                }
            }
        }

        /// <summary>
        /// Repoints a reference node to newRecord, or removes it when newRecord is null. Returns
        /// false only when ReferenceChanging is vetoed. When both anchors already match, nothing is
        /// changed; the reference is only registered under its anchor in refsToAnchor.
        /// </summary>
        public bool ChangeReference(XmlNodeCM reference, XmlNodeCM newRecord)
        {
            // 1. m = newRecord (любой)
            // setAnchorRef(r, m.anchor)
            // foreach (ch in r.childs) remove(ch)
            // опознавательные + link - автоматом
            // 2. m = null
            // j@clone, clone@j, i.childs@j, foreach (ch in r.childs) see [1.];
            CAnchor currentAnchorRef = GetRecordAnchorRef(reference, true);
            CAnchor newAnchorRef = GetRecordAnchor(newRecord);

            if (newAnchorRef != currentAnchorRef)
            {
                if (!this.FireReferenceChanging(reference, newRecord, currentAnchorRef, newAnchorRef)) return false;

                PropagateRecordModificationDelegate action = null;

                // The old text is kept for the dictionary propagation at the end, which runs after
                // the content has been replaced.
                string entry = reference.InnerText;
                XmlSchemaElement schemaElement = this.GetSchemaElement(reference);

                if (newRecord != null)
                {
                    // The reference leaves the set of its old anchor, and an emptied set is
                    // dropped from refsToAnchor.
                    if (!currentAnchorRef.IsEmpty())
                    {
                        HashSet<XmlNodeCM> anchorHash;
                        if (this.refsToAnchor.TryGetValue(currentAnchorRef, out anchorHash))
                        {
                            anchorHash.Remove(reference);

                            if (anchorHash.Count == 0)
                            {
                                HashSet<XmlNodeCM> trashVar;
                                this.refsToAnchor.TryRemove(currentAnchorRef, out trashVar);
                            }
                        }
                    }

                    // Events and NodeInserted handling are switched off while the content is
                    // replaced, so document_NodeInserted skips the nodes being copied in. The
                    // finally block restores both flags even when copying throws.
                    bool enableEventsBakup = this.enableEvents;
                    bool processNodeInsertedEventsBackup = this.ProcessNodeInsertedEvents;
                    try
                    {
                        this.enableEvents = false;
                        this.ProcessNodeInsertedEvents = false;

                        // With ExpandAnchorRefs, the record's content is copied into the
                        // reference. Otherwise the reference is emptied, and only its anchor ref
                        // points at the record.
                        if (this.ExpandAnchorRefs)
                        {
                            this.CopyContent(reference, newRecord);
                        }
                        else
                        {
                            if (reference.HasChildNodes)
                            {
                                this.RemoveAllChildren(reference);
                            }
                            this.Modified = true;
                        }
                    }
                    finally
                    {
                        this.enableEvents = enableEventsBakup;
                        this.ProcessNodeInsertedEvents = processNodeInsertedEventsBackup;
                    }

                    // The anchor ref is set after the content change, and the nodes under the
                    // reference are numbered afterwards.
                    SetRecordAnchorRef(reference, newAnchorRef);
                    this.NumberNodes(reference);

                    if (this.GetSchemaAttributeInternal(schemaElement, "Lanlara:ReadOnly", false))
                    {
                        SetNodeChildrenReadOnly(reference, true, false);
                    }

                    if(schemaElement!=null)
                    {
                        // A placeholder that now points at a real record loses its NoItem and
                        // MustDie flags and its value, becoming an ordinary reference.
                        if (IsNoItemNode(reference) || IsMustDieNode(reference))
                        {
                            reference.MustDie = false;
                            reference.NoItemNode = false;
                            reference.Value = null;
                        }
                    }

                    // TryAdd keeps any existing set for the new anchor; the reference then joins
                    // it.
                    this.refsToAnchor.TryAdd(newAnchorRef, new HashSet<XmlNodeCM>());
                    this.refsToAnchor[newAnchorRef].Add(reference);
                }
                else
                {
                    // Null record: the reference is removed from its collection. Nodes referring
                    // to the collection's own anchor are snapshotted first, because they may need
                    // placeholders after the removal.
                    XmlNodeCM refsCollection = reference.ParentNode;
                    CAnchor colAnchor = GetRecordAnchor(refsCollection);
                    HashSet<XmlNodeCM> lhash;
                    UniqueList<XmlNodeCM> restItems = this.refsToAnchor.TryGetValue(colAnchor, out lhash) ? new UniqueList<XmlNodeCM>(lhash) : new UniqueList<XmlNodeCM>();

                    this.RemoveNode(reference);
                    if (!IsRefsArray(this.GetSchemaElement(refsCollection)) || !refsCollection.HasChildNodes)  // если после того как мы выкинули удаляемый элемент коллекции, мы остались без какой либо коллекции, мы должны создать фейковый элемнет
                    {
                        XmlNodeCM emptyRef = this.CreateFakeRefCollectionItem(schemaElement);
                        this.AddClone(refsCollection, emptyRef, CAnchor.Empty());
                        CAnchor emptyRefTempAnchor = this.GetRecordTempAnchor(emptyRef);

                        // Each node that referred to the collection gets its own placeholder,
                        // sharing emptyRef's temp anchor.
                        foreach (XmlNodeCM restItem in restItems)
                        {
                            XmlNodeCM newItem = this.CreateFakeRefCollectionItem(schemaElement);
                            this.SetRecordTempAnchor(newItem, emptyRefTempAnchor);
                            this.AddClone(restItem, newItem, CAnchor.Empty());
                        }
                    }
                    HashSet<XmlNodeCM> hash;
                    if (this.refsToAnchor.TryGetValue(currentAnchorRef, out hash))
                    {
                        //удаляем элемент из рефстуанкору
                        hash.Remove(reference);
                        //если в этом словаре больше ничего не осталось, то удаляем и сам словарь
                        if (hash.Count == 0)
                        {
                            HashSet<XmlNodeCM> trashVar;
                            this.refsToAnchor.TryRemove(currentAnchorRef, out trashVar);
                        }
                    }
                }

                // In partial mode, the record containing the reference is no longer counted as
                // fully loaded.
                if (IsPartialMode)
                {
                    XmlNodeCM dictionaryRecord = GetDictionaryRecordForNode(reference);
                    if (dictionaryRecord != null)
                    {
                        partialFullLoadedNodes.Remove(dictionaryRecord);
                    }
                }

                // ReferenceChanged fires after the tree change and before dependents are updated.
                this.FireReferenceChanged(reference, newAnchorRef);

                // The reference is passed as both parent and new node, with its old text, and
                // checkParentAnchor is set so the anchor of the reference's parent reaches the
                // propagation.
                this.ProcessLocalDictionaryChanges(reference, reference, entry, true);
                
                // STEP TWO: RECURSIVE CHANGING OF NODE INNERVALUE
                CAnchor referenceAnchor = GetRecordAnchor(reference);
                CAnchor tempAnchor = this.GetRecordTempAnchor(reference);

                // A reference that is itself a record propagates the anchor change to its
                // dependents and is marked changed. One without an anchor instead records its
                // dictionary's name in changedWOAnchors.
                if (!referenceAnchor.IsEmpty())
                {
                    if (action == null)
                        action = (n) =>
                        {
                            this.PropagateDictionaryAnchorRefChange(n, newRecord, tempAnchor, currentAnchorRef, newAnchorRef);
                        };

                    this.PropagateRecordModification(referenceAnchor, action);
                    this.changedAnchors.Add(referenceAnchor);
                }
                else
                {
                    XmlNodeCM dictionary = GetDictionaryForNode(reference, this.GetSchemaElement(reference), false);
                    if (dictionary != null)
                    {
                        this.changedWOAnchors.Add(dictionary.Name);
                    }
                }                
            }
            else
            {
                // Типичный случай: создали словарь, добавили в другой документ, узел не грузить , перезагрузили другое дерево дерева
                this.refsToAnchor.GetOrAdd(currentAnchorRef, _ => new HashSet<XmlNodeCM>()).Add(reference);
            }

            // Also reached when the anchor was unchanged, so a true result does not mean anything
            // was modified.
            return true;
        }

        // Most valuable ***************************************************************
        public void ChangeReferencesCollection(XmlNodeCM refCollection, List<XmlNodeCM> newReferences)
        {
            // Makes the collection hold exactly the given records, within the occurs limits of its
            // item schema. Phase one adds an item for every record not yet referenced. Phase two
            // removes items whose record is not in the list, including placeholders. If nothing is
            // left, a placeholder is restored.
            List<CAnchor> anchors = new List<CAnchor>();

            XmlSchemaElement refsCollectionSchema = this.GetSchemaElement(refCollection);

            // The item schema is the first child of the collection schema. An unbounded maxOccurs
            // (decimal.MaxValue) becomes -1, which switches the upper check off.
            XmlSchemaElement inCollectionSchema = (XmlSchemaElement)GetSchemaChildren(refsCollectionSchema)[0];
            int iMinOccurs = (int)inCollectionSchema.MinOccurs;
            int iMaxOccurs = inCollectionSchema.MaxOccurs == decimal.MaxValue ? -1 : (int)inCollectionSchema.MaxOccurs;

            // Both limits are checked before anything changes. With maxOccurs 1 and two records,
            // the RefNumberTooBig1 text is used. With maxOccurs 5 and six records, RefNumberTooBig
            // is formatted with 5.
            if (iMaxOccurs > 0 && newReferences.Count > iMaxOccurs)
            {
                throw new Exception(iMaxOccurs == 1 
                                    ? Messages.Get("RefNumberTooBig1")
                                    : string.Format(Messages.Get("RefNumberTooBig"), iMaxOccurs));
            }
            
            if (newReferences.Count < iMinOccurs)
            {
                throw new Exception(iMinOccurs == 1
                                    ? Messages.Get("RefNumberTooSmall1")
                                    : string.Format(Messages.Get("RefNumberTooSmall"), iMinOccurs));
            }

            // These anchors decide in phase two which items stay.
            foreach (XmlNodeCM newReference in newReferences)
            {
                anchors.Add(GetRecordAnchor(newReference,true));
            }

            // Если добавляются ссылки - убираем пустую ссылку-заглушку
            if (newReferences.Count > 0)
            {
                // The placeholder is removed only when it is the sole child and is marked NoItem.
                if (IsContainOnlyOneChild(refCollection))
                {
                    if (IsNoItemNode(refCollection.FirstChild))
                    {
                        this.RemoveAllChildren(refCollection);
                    }
                }
            }

            // Progress is reported only above 30 records. The finally block stops the job even if
            // a listener throws.
            bool processBigJob = newReferences.Count > 30;
            try
            {
                if (processBigJob)
                {
                    Progress.Progress_JobStarted(Messages.Get("DocumentProcessing"), false);
                    Progress.Progress_TaskStarted(Messages.Get("ReferencesAdding"), newReferences.Count, false);
                }

                // A record already referenced by an item is skipped. An empty anchor ref never
                // counts as a match, so a placeholder does not block an addition.
                foreach (XmlNodeCM newReference in newReferences)
                {
                    bool exist = false;
                    CAnchor newReferenceAnchor = GetRecordAnchor(newReference);
                    // A list loaded from the database without items has no child list yet, so
                    // its children are walked from FirstChild.
                    for (XmlNodeCM childNode = refCollection.FirstChild; childNode != null; childNode = childNode.NextSibling)
                    {
                        CAnchor nodeReference = GetRecordAnchorRef(childNode, true);
                        if (!nodeReference.IsEmpty() && nodeReference == newReferenceAnchor)
                        {
                            exist = true;
                            break;
                        }
                    }

                    XmlNodeCM refsCollectionChild;
                    // ReferenceInserting can veto a single record; a vetoed record is simply not
                    // added, and the loop continues.
                    if (!exist && this.FireReferenceInserting(refCollection, newReference, newReferenceAnchor))
                    {
                        if (this.ExpandAnchorRefs)
                        {
                            // The item is named as the collection's item and holds copies of the
                            // record's children, the form a reference gets when a file is loaded.
                            XmlNodeCM expandedReference = this.document.CreateElement(inCollectionSchema.Name);
                            for (XmlNodeCM child = newReference.FirstChild; child != null; child = child.NextSibling)
                            {
                                expandedReference.AppendChild(CloneNodeWithTempAttributes(child));
                            }
                            // The node returned by AddNodeClone is the one registered in
                            // refsToAnchor below.
                            refsCollectionChild = this.AddNodeClone(refCollection, expandedReference, newReferenceAnchor);
                        }
                        else
                        {
                            // Without expansion, the item is an element carrying only the anchor
                            // ref. AutoAnchor on the collection schema, not on the item schema,
                            // gives it a fresh anchor registered in anchorsToNodes.
                            refsCollectionChild = this.document.CreateElement(inCollectionSchema.Name);
                            SetRecordAnchorRef(refsCollectionChild, newReferenceAnchor);

                            if (this.GetSchemaAttributeInternal(refsCollectionSchema, "Lanlara:AutoAnchor", false))
                            {
                                CAnchor autoAnchor = CAnchor.CreateNew();
                                this.document.anchorsToNodes[autoAnchor] = refsCollectionChild;
                                SetRecordAnchor(refsCollectionChild, autoAnchor);
                            }

                            this.AddChildNode(refCollection, refsCollectionChild);
                        }

                        // ReadOnly on the item schema marks the children of the whole collection
                        // read-only, not just the new item.
                        if (this.GetSchemaAttributeInternal(inCollectionSchema, "Lanlara:ReadOnly", false))
                        {
                            SetNodeChildrenReadOnly(refCollection, true, false);
                        }

                        // The new item is registered under the record's anchor before
                        // ReferenceInserted fires.
                        this.refsToAnchor.TryAdd(newReferenceAnchor, new HashSet<XmlNodeCM>());
                        this.refsToAnchor[newReferenceAnchor].Add(refsCollectionChild);

                        this.FireReferenceInserted(newReference, newReferenceAnchor);
                    }

                    if (processBigJob)
                    {
                        Progress.Progress_Step();
                    }
                }
            }
            finally
            {
                if (processBigJob) Progress.Progress_JobStopped();
            }

            // 3. SECOND PART: assigning new
            // Here we should remove all items what hasn't new anchor. We don't know where is the source so we need to start from the collection root each time children being removed.
            bool removeNext = true;
            // Restarts the scan after each removal, because removing a child while enumerating
            // ChildNodes breaks the enumeration. An empty list may have no child list at all.
            while(removeNext && refCollection.HasChildNodes)
            {
                // removeNext is set only by a removal, so the loop ends after a full pass that
                // removes nothing.
                removeNext = false;
                foreach (XmlNodeCM refsCollectionChild in refCollection.ChildNodes)
                {
                    bool removeSubNode;
                    CAnchor recordAnchorRef = GetRecordAnchorRef(refsCollectionChild, true);
                    // An item pointing at a record that is not in the list is removed if
                    // ReferenceRemoving allows it. An item without an anchor ref, such as a
                    // placeholder, is removed whenever NodeRemoving allows it, whatever its
                    // content.
                    if (!recordAnchorRef.IsEmpty())
                    {
                        removeSubNode = !anchors.Contains(recordAnchorRef) && this.FireReferenceRemoving(refCollection, refsCollectionChild, recordAnchorRef);
                    }
                    else
                    {
                        removeSubNode = this.FireNodeRemoving(refCollection, refsCollectionChild);
                    }

                    // The matching Removed event fires after the node is gone; then the item
                    // leaves its anchor's set in refsToAnchor.
                    if (removeSubNode)
                    {
                        this.RemoveNode(refsCollectionChild);

                        if (!recordAnchorRef.IsEmpty())
                        {
                            this.FireReferenceRemoved(refsCollectionChild, recordAnchorRef);                    
                        }
                        else
                        {
                            this.FireNodeRemoved(refCollection, refsCollectionChild);
                        }

                        HashSet<XmlNodeCM> hash;
                        if (this.refsToAnchor.TryGetValue(recordAnchorRef, out hash))
                        {
                            //удаляем элемент из рефстуанкору
                            hash.Remove(refsCollectionChild);
                            //если в этом словаре больше ничего не осталось, то удаляем и сам словарь
                            if (hash.Count == 0)
                            {
                                HashSet<XmlNodeCM> trashVar;
                                this.refsToAnchor.TryRemove(recordAnchorRef, out trashVar);
                            }
                        }

                        // continue
                        removeNext = true;
                        break;
                    }
                    else if (IsMustDieNode(refsCollectionChild)) // some mustdie node
                    {
                        // this is some control node, destroy it!
                        this.RemoveNode(refsCollectionChild);

                        // A vetoed item marked MustDie was removed without any event, and the scan
                        // restarts as it does for other removals.
                        removeNext = true;
                        break;
                    }
                }
            }

            // If phase two leaves no children, a placeholder item is added, so the method never
            // returns with the collection empty.
            if (!refCollection.HasChildNodes)
            {
                this.AddClone(refCollection, this.CreateFakeRefCollectionItem(inCollectionSchema), CAnchor.Empty());
            }
        }

        // DOCUMENT LISTENERS ********************************************************
        private void document_NodeInserted(object sender, XmlDocumentCM.XmlNodeChangedEventArgsCM e)
        {
            // Runs for each inserted node unless ProcessNodeInsertedEvents is off, which
            // ChangeReference does while copying content. Only element nodes are handled.
            if (this.ProcessNodeInsertedEvents)
            {
                XmlNodeCM node = e.Node;
                if (node.NodeType == XmlNodeType.Element)
                {
                    XmlSchemaElement schemaElement = this.GetSchemaElement(node);
                    // An AutoAnchor element without an anchor gets a new one, registered in
                    // anchorsToNodes with an empty reference set. An element whose anchor is not
                    // yet in anchorsToNodes is registered under that existing anchor.
                    if (schemaElement != null && this.GetSchemaAttributeInternal(schemaElement, "Lanlara:AutoAnchor", false))
                    {
                        CAnchor anchor = GetRecordAnchor(node, true);
                        if (anchor.IsEmpty())
                        {
                            CAnchor id = CAnchor.CreateNew();
                            this.document.anchorsToNodes[id] = node;
                            this.refsToAnchor.TryAdd(id, new HashSet<XmlNodeCM>());

                            SetRecordAnchor(node, id);
                            anchor = id;
                        }else if (!this.document.anchorsToNodes.ContainsKey(anchor))
                        {
                            this.document.anchorsToNodes[anchor] = node;
                            this.refsToAnchor.TryAdd(anchor, new HashSet<XmlNodeCM>());
                        }

                        // The node's anchor is marked changed. The anchors of its ancestors are
                        // added too when CanUseLocalReferenceChanges is set or the node is not
                        // inside a reference.
                        this.changedAnchors.Add(anchor);

                        if (this.CanUseLocalReferenceChanges || !CheckNodeContainsInReference(node))
                        {
                            for(XmlNodeCM parent = node.ParentNode; parent != null; parent = parent.ParentNode)
                            {
                                anchor = GetRecordAnchor(parent);
                                if(! anchor.IsEmpty())
                                {
                                    this.changedAnchors.Add(anchor);
                                }
                            }
                        }
                    }

                    // JUST REMOVE SKIPPED NODES FROM THE COLLECTION
                    if (IsPartialMode)
                    {
                        // In partial mode, the record holding the inserted node is no longer
                        // counted as fully loaded.
                        XmlNodeCM dictionaryRecord = GetDictionaryRecordForNode(e.Node);
                        if (dictionaryRecord != null)
                        {
                            partialFullLoadedNodes.Remove(dictionaryRecord);
                        }
                    }

                    if (schemaElement != null)
                    {
                        // Repeats the Link registration from CreateDefaultXmlNode for any inserted
                        // element with a schema, keyed by the parent of the schema the Link points
                        // at.
                        string path = this.GetSchemaAttributeInternal(schemaElement, "Lanlara:Link", null);
                        if (!string.IsNullOrEmpty(path))
                        {
                            XmlSchemaElement linkElement = this.document.GetSchemaChildInternal(schemaElement, path);
                            linkElement = GetSchemaParent(linkElement);
                            if (linkElement != null)
                            {
                                if (!this.linksToNode.ContainsKey(linkElement)) this.linksToNode.TryAdd(linkElement, new HashSet<XmlNodeCM>());
                                this.linksToNode[linkElement].Add(node);
                            }
                        }
                    }
                }
            }
        }
    }

    #endregion
}
