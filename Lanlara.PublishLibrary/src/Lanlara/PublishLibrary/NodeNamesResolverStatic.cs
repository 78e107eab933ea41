using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.ConfigMaster.Automation;


namespace Lanlara.PublishLibrary
{
    // only for static methods call
    public class NodeNamesResolverStatic
    {
        /// <summary>
        /// Cache of tag names keyed by schema object reference, so two equal but separately loaded
        /// schemas get separate entries. Entries live until RemoveFromCache is called for that
        /// schema.
        /// </summary>
        static private readonly ConcurrentDictionary<XmlSchema, NodeNamesInfo> nodeNamesBySchema = new ConcurrentDictionary<XmlSchema, NodeNamesInfo>();
        /// <summary>
        /// Serializes FillCache so the plug-in parameters of one schema are parsed by one thread at
        /// a time.
        /// </summary>
        static private readonly object lockObject = new object();


        /// <summary>
        /// Holds the six tag names for one schema. Each field starts with a default that stays in
        /// force when the schema's plug-in parameters don't name it.
        /// </summary>
        private class NodeNamesInfo
        {
            public string terminalIdNodeName = "terminalid";
            public string terminalNodeName = "terminal";
            public string terminalsNodeName = "terminalpreset";
            public string logNodeName = "log";
            public string logsNodeName = "logspreset";
            public string loadParametersFlagNodeName = "loadparametersflag";
        }


        /// <summary>
        /// Находит дерево терминала по id в дереве всех терминалов
        /// </summary>
        /// <param name="terminalId">id терминала</param>
        /// <param name="terminalsNode">Дерево всех терминалов</param>
        /// <returns>Дерево терминала (Null - если неудачно!)</returns>
        static public XmlNodeCM FindTerminalNode(string terminalId, XmlNodeCM terminalsNode, DocumentProxy doc)
        {
            // When the given node (or null) has no schema element, it is replaced by the
            // dictionary found under the terminals tag name in the document.
            if (doc.GetSchemaElement(terminalsNode) == null)
                terminalsNode = doc.Xml == null? null: XmlWithSchemaDocument.GetDictionary(doc.Xml, GetTerminalsNodeName(doc));

            if (terminalsNode != null && terminalsNode.HasChildNodes)
            {
                // Resolved once before the loop, so the cache is consulted once per call, not once
                // per child.
                string terminalIdNodeName = GetTerminalIdNodeName(doc);

                foreach (XmlNodeCM terminal in terminalsNode.ChildNodes)
                {
                    // The terminal-tag check is skipped (false), so any child holding an id
                    // element with a matching trimmed text is returned. Only the first match is
                    // returned.
                    if (GetTerminalID(terminalIdNodeName, terminal.Name, terminalsNode.Name, terminal, false) == terminalId)
                    {
                        return terminal;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Получить имя тэга id из тэга terminal из схемы
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Имя тэга id из тэга terminal</returns>
        static public string GetTerminalIdNodeName(DocumentProxy doc)
        {
            // Without a schema there is nothing to key the cache on, so an empty string is
            // returned. The other name getters have no such guard and pass doc.Schema straight to
            // the dictionary, which throws on a null key.
            if (doc.Schema != null)
            {
                NodeNamesInfo nodeNames;
                if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                    return nodeNames.terminalIdNodeName;
                else
                {
                    // The second lookup reads what FillCache stored. FillCache returns early if
                    // another thread filled the entry first, and the lookup finds that entry as
                    // well.
                    FillCache(doc.Schema);
                    if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                        return nodeNames.terminalIdNodeName;
                }
            }

            // An empty name matches no element, so callers that search by it find nothing.
            return string.Empty;
        }

        /// <summary>
        /// Получить имя тэга dictionary[Terminal] из схемы
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Имя тэга терминала</returns>
        static public string GetTerminalNodeName(DocumentProxy doc)
        {
            NodeNamesInfo nodeNames;
            if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                return nodeNames.terminalNodeName;
            else
            {
                FillCache(doc.Schema);
                if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                    return nodeNames.terminalNodeName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Получает тэг терминала по его "номеру": id (combo-ключу)
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <param name="terminalNumber">"Номер" терминала: id (combo-ключ)</param>
        /// <returns>Тэг терминала или null, в случае неудачи</returns>
        static public XmlNodeCM GetTerminalNodeFromDocument(DocumentProxy doc, string terminalNumber)
        {
            XmlNodeCM terminalsNode = null;
            XmlNodeCM terminalNode = null;
            // The terminal id is compared after Trim here, so surrounding whitespace in the
            // document does not block a match.
            string terminalIdNodeName = GetTerminalIdNodeName(doc);

            if (doc.Xml != null && doc.Xml.DocumentElement != null && doc.Xml.DocumentElement.HasChildNodes)
            {
                string xmlTerminalsNodeName = GetTerminalsNodeName(doc);
                foreach (XmlNodeCM node in doc.Xml.DocumentElement.ChildNodes)
                {
                    // Only a direct child of the root element can qualify, because IsTerminalsNode
                    // requires the grandparent to be the document node.
                    if (IsTerminalsNode(xmlTerminalsNodeName,node))
                    {
                        terminalsNode = node;
                        break;
                    }
                }
            }

            if (terminalsNode != null && terminalsNode.HasChildNodes)
            {
                foreach (XmlNodeCM node in terminalsNode.ChildNodes)
                {
                    // GetChildByName uses the id tag name from the schema. Terminals without that
                    // child are skipped.
                    XmlNodeCM xmlTerminalId = XmlWithSchemaDocument.GetChildByName(node, terminalIdNodeName);
                    if (xmlTerminalId != null && xmlTerminalId.InnerText.Trim() == terminalNumber)
                    {
                        terminalNode = node;
                        break;
                    }
                }
            }

            return terminalNode;
        }

        /// <summary>
        /// Определяет, является ли данный элемент терминалом
        /// </summary>
        /// <param name="node">Элемент</param>
        /// <returns>True - если данный элемент является терминалом, False - если нет</returns>
        static public bool IsTerminalNode(DocumentProxy doc, XmlNodeCM node)
        {
            return IsTerminalNode(doc, node, true);
        }

        static public bool IsTerminalNode(DocumentProxy doc, XmlNodeCM node, bool checkTerminalsNode)
        {
            XmlNodeCM _node = node;
            string terminalNodeName = GetTerminalNodeName(doc);

            // Names are compared case-insensitively, so "Terminal" and "terminal" both match.
            if (_node != null && string.Compare(_node.Name, terminalNodeName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _node = _node.ParentNode;
                // With checkTerminalsNode true, the parent must also be the top-level terminals
                // list. With false, the name match alone is enough.
                return (!checkTerminalsNode || IsTerminalsNode(doc, _node)); 
            }
            return false;
        }

        /// <summary>
        /// Variant taking resolved names, so a loop can avoid looking up the cache on every node.
        /// </summary>
        static private bool IsTerminalNode(string terminalNodeName, string terminalsNodeName, XmlNodeCM node, bool checkTerminalsNode)
        {
            XmlNodeCM _node = node;

            if (_node != null && string.Compare(_node.Name, terminalNodeName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _node = _node.ParentNode;
                return (!checkTerminalsNode || IsTerminalsNode(terminalsNodeName, _node));
            }
            return false;
        }

        /// <summary>
        /// Определяет id терминал (он же combo-ключ)
        /// </summary>
        /// <param name="node">Элемент</param>
        /// <returns>id терминала, если эл-т является терминалом, иначе - Null</returns>
        static public string GetTerminalID(DocumentProxy doc, XmlNodeCM node)
        {
            return GetTerminalID(doc, node, true);
        }

        static public string GetTerminalID(DocumentProxy doc, XmlNodeCM node, bool checkTerminalNode)
        {
            string termID = null;

            if (node != null && node.HasChildNodes)
            {
                // With checkTerminalNode true, IsTerminalNode also demands the terminals-list
                // parent, so a terminal-named node elsewhere yields null.
                if (!checkTerminalNode || IsTerminalNode(doc, node))
                {
                    string terminalIdNodeName = GetTerminalIdNodeName(doc);
                    foreach (XmlNodeCM terminalEntry in node.ChildNodes)
                    {
                        // Наиболее отличительный признак - тэг id терминала
                        if (terminalEntry.NodeType == XmlNodeType.Element
                            && string.Compare(terminalEntry.Name, terminalIdNodeName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Trimmed text of the first matching child. Later duplicates are
                            // ignored.
                            termID = terminalEntry.InnerText.Trim();
                            break;
                        }
                    }
                }
            }

            return termID;
        }

        static public string GetTerminalID(string terminalIdNodeName, string terminalNodeName, string terminalsNodeName, XmlNodeCM node, bool checkTerminalNode)
        {
            string termID = null;

            if (node != null && node.HasChildNodes)
            {
                // checkTerminalNode is passed on as checkTerminalsNode, so one flag controls both
                // the name check and the parent check.
                if (!checkTerminalNode || IsTerminalNode(terminalNodeName, terminalsNodeName, node, checkTerminalNode))
                {
                    foreach (XmlNodeCM terminalEntry in node.ChildNodes)
                    {
                        // Наиболее отличительный признак - тэг id терминала
                        if (terminalEntry.NodeType == XmlNodeType.Element
                            && string.Compare(terminalEntry.Name, terminalIdNodeName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            termID = terminalEntry.InnerText.Trim();
                            break;
                        }
                    }
                }
            }

            return termID;
        }

        static public XmlNodeCM GetLoadParametersFlagNode(XmlNodeCM terminalNode, DocumentProxy doc)
        {
            NodeNamesInfo nodeNames;
            // No FillCache here, so this returns null until another getter has filled the cache
            // for this schema.
            if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
            {
                return XmlWithSchemaDocument.GetChildByName(terminalNode, nodeNames.loadParametersFlagNodeName);
            }
            return null;
        }

        /// <summary>
        /// Находит дерево всех терминалов в дереве всего документа
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Дерево терминалов</returns>
        static public XmlNodeCM FindTerminalsNode(XmlWithSchemaDocument doc)
        {
            XmlNodeCM terminalsNode = null;
            // doc.Xml is dereferenced without a null check.
            if (doc.Xml.DocumentElement != null)
            {
                // A fresh DocumentProxy is built only to reach the schema-keyed name lookup.
                string xmlTerminalsNodeName = GetTerminalsNodeName(new DocumentProxy(doc));
                foreach (XmlNodeCM node in doc.Xml.DocumentElement.ChildNodes)
                {
                    if (IsTerminalsNode(xmlTerminalsNodeName, node))
                    {
                        terminalsNode = node;
                        break;
                    }
                }
            }

            return terminalsNode;
        }
        static public XmlNodeCM FindTerminalsNode(DocumentProxy doc)
        {
            XmlNodeCM terminalsNode = null;
            if (doc.Xml.DocumentElement != null)
            {
                string xmlTerminalsNodeName = GetTerminalsNodeName(doc);
                foreach (XmlNodeCM node in doc.Xml.DocumentElement.ChildNodes)
                {
                    if (IsTerminalsNode(xmlTerminalsNodeName,node))
                    {
                        terminalsNode = node;
                        break;
                    }
                }
            }

            return terminalsNode;
        }

        /// <summary>
        /// Возвращает имя тэга, отвечающего за список терминалов (терминалов и предустановленных); dictionary для документа и terminalpreset для схемы
        /// </summary>
        /// <returns>Имя тэга, отвечающего за список терминалов (терминалов и предустановленных)</returns>
        static public string GetTerminalsNodeName(DocumentProxy doc)
        {
            // Per the summary, the name differs between document ("dictionary") and schema
            // ("terminalpreset"). The cached value comes from the TerminalsNode plug-in parameter,
            // or "terminalpreset" by default.
            NodeNamesInfo nodeNames;

            if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                return nodeNames.terminalsNodeName;
            else
            {
                FillCache(doc.Schema);
                if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                    return nodeNames.terminalsNodeName;
            }
            return string.Empty;
        }

        /// <summary>
        /// Определяет, является ли данный элемент списком всех терминалов
        /// </summary>
        /// <param name="node">Элемент</param>
        /// <returns>True - если данный элемент является списком всех терминалов, False - если нет</returns>
        static public bool IsTerminalsNode(DocumentProxy doc, XmlNodeCM node)
        {
            XmlNodeCM _node = node;
            string terminalsNodeName = GetTerminalsNodeName(doc);
            // A terminals list must sit exactly one level below the root element. Example:
            // document > root > terminalpreset matches, but document > root > group >
            // terminalpreset does not.
            if (_node != null && string.Compare(_node.Name, terminalsNodeName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _node = _node.ParentNode;
                if (_node != null)
                {
                    _node = _node.ParentNode;
                    if (_node != null && _node.NodeType == XmlNodeType.Document)
                        return true;
                }
            }


            return false;
        }
        /// <summary>
        /// Same rule as the public overload, taking an already resolved name.
        /// </summary>
        static private bool IsTerminalsNode(string terminalsNodeName, XmlNodeCM node)
        {
            XmlNodeCM _node = node;
            if (_node != null && string.Compare(_node.Name, terminalsNodeName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _node = _node.ParentNode;
                if (_node != null)
                {
                    _node = _node.ParentNode;
                    if (_node != null && _node.NodeType == XmlNodeType.Document)
                        return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Определяет имя тэга log из схемы
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Имя тэга log </returns>
        static public string GetLogNodeName(DocumentProxy doc)
        {
            NodeNamesInfo nodeNames;
            if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                return nodeNames.logNodeName;
            else
            {
                FillCache(doc.Schema);
                if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                    return nodeNames.logNodeName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Определяет имя тэга logs из схемы
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Имя тэга logs</returns>
        static public string GetLogsNodeName(DocumentProxy doc)
        {
            NodeNamesInfo nodeNames;
            if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                return nodeNames.logsNodeName;
            else
            {
                FillCache(doc.Schema);
                if (nodeNamesBySchema.TryGetValue(doc.Schema, out nodeNames))
                    return nodeNames.logsNodeName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Получает путь до тэга лога
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Путь до тэга лога или null, если неудачно</returns>
        static public string GetLogPath(DocumentProxy doc)
        {
            string logPath = null;

            string logsNodeName = GetLogsNodeName(doc);
            // The logs dictionary is located by tag name. When it is missing, null is returned
            // rather than a path.
            XmlNodeCM logsNode = XmlWithSchemaDocument.GetDictionary(doc.Xml, logsNodeName);
            if (logsNode != null)
            {
                string logNodeName = GetLogNodeName(doc);
                // The path comes from the schema element of the log tag under the logs dictionary,
                // not from the document node. This path is what AnchorRef attributes are compared
                // against.
                XmlSchemaElement anchor = XmlWithSchemaDocument.GetSchemaChild(doc.GetSchemaElement(logsNode), logNodeName);
                logPath = XmlWithSchemaDocument.GetFullNodePath(anchor);
            }

            return logPath;
        }

        /// <summary>
        /// Находит тэг лога для узла
        /// </summary>
        /// <param name="node">Узел</param>
        /// <param name="doc">Документ</param>
        /// <returns>Тэг лога для данного узла или null, если неудачно</returns>
        static public XmlNodeCM FindLogNode(XmlNodeCM node, DocumentProxy doc)
        {
            return FindLogNode(node, GetLogPath(doc), doc);
        }

        /// <summary>
        /// Находит тэг лога для узла
        /// </summary>
        /// <param name="node">Узел</param>
        /// <param name="localLogPath">Полный путь к log для данного узла</param>
        /// <param name="doc">Документ</param>
        /// <returns>Тэг лога для данного узла или null, если неудачно</returns>
        static public XmlNodeCM FindLogNode(XmlNodeCM node, string localLogPath, DocumentProxy doc)
        {
            XmlNodeCM log = null;

            if (node != null)
            {
                // Children are scanned from last to first, and each child's subtree is searched
                // before its previous sibling. So the match returned is the last one in document
                // order among direct candidates.
                for (XmlNodeCM childNode = node.LastChild; childNode != null; childNode = childNode.PreviousSibling)
                {
                    XmlSchemaElement schemaElm = doc.GetSchemaElement(childNode);

                    // A child matches when its schema element carries a Lanlara:AnchorRef
                    // attribute equal to the log path. If localLogPath is null, the anchorRef !=
                    // null test means nothing matches.
                    string anchorRef = doc.GetSchemaAttributeInternal(schemaElm, "Lanlara:AnchorRef", null);
                    if (anchorRef != null && anchorRef == localLogPath)
                    {
                        log = childNode;
                        break;
                    }

                    // Depth-first recursion. Deep trees recurse once per level.
                    log = FindLogNode(childNode, localLogPath, doc);
                    if (log != null) break;
                }
            }

            return log;
        }

        /// <summary>
        /// Получает тэг лога терминала
        /// </summary>
        /// <param name="terminalId">ID (combo-ключевое поле) терминала</param>
        /// <param name="logsNode">Тэг log</param>
        /// <param name="doc">Документ</param>
        /// <returns>Узел лога или null в случае неудачи</returns>
        static public XmlNodeCM FindLogNodeInDictionary(string terminalId, XmlNodeCM logsNode, XmlWithSchemaDocument doc)
        {
            // When logsNode has no schema element, the logs dictionary is taken from the document
            // by the schema-derived tag name instead.
            if (doc.GetSchemaElement(logsNode) == null)
            {
                string logsNodeName = GetLogsNodeName(new DocumentProxy(doc));
                logsNode = doc.Xml == null ? null : XmlWithSchemaDocument.GetDictionary(doc.Xml, logsNodeName);
            }

            if (logsNode != null)
            {
                foreach (XmlNodeCM node in logsNode.ChildNodes)
                {
                    // Matched by the trimmed text of the id child. A log without an id gives null,
                    // which equals a null terminalId.
                    if (GetLogID(node) == terminalId)
                    {
                        return node;
                    }
                }
            }

            return null;
        }

        /// <summary>
        ///  Получает id лога терминала (он же combo-ключевое поле) 
        /// </summary>
        /// <param name="node">Тэг лога терминала</param>
        /// <returns>id лога терминала</returns>
        static private string GetLogID(XmlNodeCM node)
        {
            string logID = null;

            if (node != null)
            {
                foreach (XmlNodeCM nodetxt in node.ChildNodes)
                {
                    // Наиболее отличительный признак - тэг id
                    if (nodetxt.NodeType == XmlNodeType.Element
                        && string.Compare(nodetxt.Name, "id", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        logID = nodetxt.InnerText.Trim();
                        break;
                    }
                }
            }

            return logID;
        }

        /// <summary>
        /// STATUS. Возвращает статус инициализации публикации терминалов (значение не определено (null), none, initFail, initOK, pubFail, pubOK).
        /// </summary>
        /// <param name="document">Документ</param>
        /// <param name="terminalId">id (combo-ключ) терминала</param>
        /// <returns>значение не определено (null), none, initFail, initOK, pubFail, pubOK</returns>
        static public string GetTerminalLogStatus(DocumentProxy document, string terminalId)
        {
            string ret = null;
            string logsNodeName = GetLogsNodeName(document);
            XmlNodeCM dictionaryNode = XmlWithSchemaDocument.GetDictionary(document.Xml, logsNodeName);
            if (dictionaryNode != null)
            {
                XmlNodeCM logNode = null;

                foreach (XmlNodeCM node in dictionaryNode.ChildNodes)
                {
                    XmlNodeCM nodeid = XmlWithSchemaDocument.GetChildByName(node, "id");
                    // Compared without trimming, unlike FindLogNodeInDictionary, so whitespace
                    // around the id prevents a match.
                    if (nodeid != null && nodeid.InnerText == terminalId)
                    {
                        logNode = node;
                        break;
                    }
                }

                if (logNode != null)
                {
                    XmlNodeCM status = XmlWithSchemaDocument.GetChildByName(logNode, "status");
                    if (status != null)
                    {
                        // Raw status text, returned untrimmed. Null means no logs dictionary, no
                        // matching entry, or no status child.
                        ret = status.InnerText;
                    }
                }
            }

            return ret;

        }

        static private void FillCache(XmlSchema schema)
        {
            //lock without checking before it: the cache is filled once per schema, so the place is not hot

            lock (lockObject)
            {
                if (nodeNamesBySchema.ContainsKey(schema))
                    return;
                // update cache - write data about
                NodeNamesInfo nodeNames = new NodeNamesInfo();
                // Only the first top-level schema item is scanned. If it is not an
                // XmlSchemaElement, the as-cast yields null.
                UniqueList<XmlSchemaElement> schemaElements = XmlWithSchemaDocument.GetElementsWithAttribute(schema.Items[0] as XmlSchemaElement, "Lanlara:Plugin");
                foreach (XmlSchemaElement element in schemaElements)
                {
                    List<Pair<string, string>> parameters = Application.GetPluginParameters(element, "PublishPlugIn");
                    foreach (var par in parameters)
                    {
                        // Unknown parameter names are ignored. A repeated name keeps the value
                        // seen last across all plug-in elements.
                        switch (par.First)
                        {
                            case "TerminalNode":
                                nodeNames.terminalNodeName = par.Second;
                                break;
                            case "TerminalsNode":
                                nodeNames.terminalsNodeName = par.Second;
                                break;
                            case "id":
                                nodeNames.terminalIdNodeName = par.Second;
                                break;
                            case "LogsNode":
                                nodeNames.logsNodeName = par.Second;
                                break;
                            case "LogNode":
                                nodeNames.logNodeName = par.Second;
                                break;
                            case "LoadParametersFlag":
                                nodeNames.loadParametersFlagNodeName = par.Second;
                                break;
                        }
                    }
                }
                // TryAdd cannot lose a race here because all writers hold lockObject.
                nodeNamesBySchema.TryAdd(schema, nodeNames);
            }
        }

        /// <summary>
        /// Drop the entry when a schema is unloaded or changed. The next lookup parses it again.
        /// </summary>
        static public void RemoveFromCache(XmlSchema schema)
        {
            NodeNamesInfo nodeNames;
            nodeNamesBySchema.TryRemove(schema, out nodeNames);
        }
    }
}
