using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Lanlara.Xml;
using Lanlara.ConfigMaster.Automation;

namespace Lanlara.PublishLibrary
{
    /// <summary>
    /// Instance counterpart of NodeNamesResolverStatic. Names are resolved once in the constructor
    /// and kept for the object's lifetime with no shared cache. Build a new instance if the schema
    /// changes.
    /// </summary>
    public class NodeNamesResolver
    {
        /// <summary>
        /// Имя тэга id терминала
        /// </summary>
        public readonly string terminalIdNodeName = "terminalid";
        /// <summary>
        /// Тэг терминала в словаре
        /// </summary>
        public readonly string terminalNodeName = "terminal";
        /// <summary>
        /// Тэг списка всех терминалов (предустановленных и не предустановленных)
        /// </summary>
        public readonly string terminalsNodeName = "terminalpreset";
        public readonly string logNodeName = "log";
        public readonly string logsNodeName = "logspreset";
        public readonly string loadParametersFlagNodeName = "loadparametersflag";

        public NodeNamesResolver(DocumentProxy doc)
        {
            // Scans from doc.SchemaRoot, whereas the static cache starts at the first item of the
            // schema.
            UniqueList<XmlSchemaElement> schemaElements = XmlWithSchemaDocument.GetElementsWithAttribute(doc.SchemaRoot, "Lanlara:Plugin");
            foreach (XmlSchemaElement element in schemaElements)
            {
                List<Pair<string, string>> parameters = Application.GetPluginParameters(element, "PublishPlugIn");
                foreach (var par in parameters)
                {
                    // Readonly fields can still be assigned in the constructor. The value from the
                    // last plug-in element that names a parameter wins.
                    switch (par.First)
                    {
                        case "id":
                            terminalIdNodeName = par.Second;
                            break;
                        case "TerminalNode":
                            terminalNodeName = par.Second;
                            break;
                        case "TerminalsNode":
                            terminalsNodeName = par.Second;
                            break;
                        case "LogNode":
                            logNodeName = par.Second;
                            break;
                        case "LogsNode":
                            logsNodeName = par.Second;
                            break;
                        case "LoadParametersFlag":
                            loadParametersFlagNodeName = par.Second;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Найти тэг терминала в документе
        /// </summary>
        /// <param name="terminalId">id терминала</param>
        /// <param name="terminalsNode">Тэг, в котором содержатся все терминалы</param>
        /// <param name="doc">Документ</param>
        /// <returns>Тэг терминала, если найден, null - если не найден</returns>
        public XmlNodeCM FindTerminalNode(string terminalId, XmlNodeCM terminalsNode, DocumentProxy doc)
        {
            if (doc.GetSchemaElement(terminalsNode) == null)
                terminalsNode = doc.Xml == null ? null : XmlWithSchemaDocument.GetDictionary(doc.Xml, terminalsNodeName);

            if (terminalsNode != null && terminalsNode.HasChildNodes)
            {
                foreach (XmlNodeCM terminal in terminalsNode.ChildNodes)
                {
                    // The name and parent checks are skipped, so any child whose trimmed id
                    // matches is returned.
                    if (GetTerminalID(terminal, false) == terminalId)
                    {
                        return terminal;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Получает тэг терминала по его "номеру": id (combo-ключу)
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <param name="terminalNumber">"Номер" терминала: id (combo-ключ)</param>
        /// <returns>Тэг терминала или null, в случае неудачи</returns>
        public XmlNodeCM GetTerminalNodeFromDocument(DocumentProxy doc, string terminalNumber)
        {
            XmlNodeCM terminalNode = null;
            XmlNodeCM terminalsNode = FindTerminalsNode(doc);

            if (terminalsNode != null && terminalsNode.HasChildNodes)
            {
                foreach (XmlNodeCM node in terminalsNode.ChildNodes)
                {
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
        public bool IsTerminalNode(XmlNodeCM node)
        {
            return IsTerminalNode(node, true);
        }

        public bool IsTerminalNode(XmlNodeCM node, bool checkTerminalsNode)
        {
            XmlNodeCM _node = node;

            if (_node != null && string.Compare(_node.Name, terminalNodeName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _node = _node.ParentNode;
                return (!checkTerminalsNode || IsTerminalsNode(_node)); 
            }
            return false;
        }

        /// <summary>
        /// Определяет id терминал (он же combo-ключ)
        /// </summary>
        /// <param name="node">Элемент</param>
        /// <returns>id терминала, если эл-т является терминалом, иначе - Null</returns>
        public string GetTerminalID(XmlNodeCM node)
        {
            return GetTerminalID(node, true);
        }

        public string GetTerminalID(XmlNodeCM node, bool checkTerminalNode)
        {
            string termID = null;

            if (node != null && node.HasChildNodes)
            {
                // Calls the one-argument overload, so the parent check always happens whenever
                // checkTerminalNode is true.
                if (!checkTerminalNode || IsTerminalNode(node))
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

        /// <summary>
        /// Uses the name resolved at construction, so it does not depend on a filled cache, unlike
        /// the static version.
        /// </summary>
        public XmlNodeCM GetLoadParametersFlagNode(XmlNodeCM terminalNode)
        {
            return XmlWithSchemaDocument.GetChildByName(terminalNode, loadParametersFlagNodeName);
        }

        /// <summary>
        /// Находит дерево всех терминалов в дереве всего документа
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Дерево терминалов</returns>
        public XmlNodeCM FindTerminalsNode(XmlWithSchemaDocument doc)
        {
            XmlNodeCM terminalsNode = null;
            // doc.Xml is dereferenced without a null check. The DocumentProxy overload below does
            // check it.
            if (doc.Xml.DocumentElement != null && doc.Xml.DocumentElement.HasChildNodes)
            {
                foreach (XmlNodeCM node in doc.Xml.DocumentElement.ChildNodes)
                {

                    if (IsTerminalsNode(node))
                    {
                        terminalsNode = node;
                        break;
                    }
                }
            }

            return terminalsNode;
        }
        public XmlNodeCM FindTerminalsNode(DocumentProxy doc)
        {
            XmlNodeCM terminalsNode = null;
            if (doc.Xml != null && doc.Xml.DocumentElement != null && doc.Xml.DocumentElement.HasChildNodes)
            {
                foreach (XmlNodeCM node in doc.Xml.DocumentElement.ChildNodes)
                {
                    if (IsTerminalsNode(node))
                    {
                        terminalsNode = node;
                        break;
                    }
                }
            }

            return terminalsNode;
        }

        /// <summary>
        /// Определяет, является ли данный элемент списком всех терминалов
        /// </summary>
        /// <param name="node">Элемент</param>
        /// <returns>True - если данный элемент является списком всех терминалов, False - если нет</returns>
        public bool IsTerminalsNode(XmlNodeCM node)
        {
            XmlNodeCM _node = node;

            // Must be a direct child of the root element. See the depth rule in the static
            // IsTerminalsNode.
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
        /// Получает путь до тэга лога
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <returns>Путь до тэга лога или null, если неудачно</returns>
        public string GetLogPath(DocumentProxy doc)
        {
            string logPath = null;

            XmlNodeCM logsNode = XmlWithSchemaDocument.GetDictionary(doc.Xml, logsNodeName);
            if (logsNode != null)
            {
                // Path of the log tag's schema element under the logs dictionary. FindLogNode
                // compares AnchorRef attributes against it.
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
        public XmlNodeCM FindLogNode(XmlNodeCM node, DocumentProxy doc)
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
        public XmlNodeCM FindLogNode(XmlNodeCM node, string localLogPath, DocumentProxy doc)
        {
            XmlNodeCM log = null;

            if (node != null)
            {
                // Last-to-first scan with depth-first descent, the same as the static version.
                for (XmlNodeCM childNode = node.LastChild; childNode != null; childNode = childNode.PreviousSibling)
                {
                    XmlSchemaElement schemaElm = doc.GetSchemaElement(childNode);

                    string anchorRef = doc.GetSchemaAttributeInternal(schemaElm, "Lanlara:AnchorRef", null);
                    if (anchorRef != null && anchorRef == localLogPath)
                    {
                        log = childNode;
                        break;
                    }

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
        public XmlNodeCM FindLogNodeInDictionary(string terminalId, XmlNodeCM logsNode, XmlWithSchemaDocument doc)
        {
            if (doc.GetSchemaElement(logsNode) == null)
                logsNode = doc.Xml == null ? null : XmlWithSchemaDocument.GetDictionary(doc.Xml, logsNodeName);

            if (logsNode != null && logsNode.HasChildNodes)
            {
                foreach (XmlNodeCM node in logsNode.ChildNodes)
                {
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
        private string GetLogID(XmlNodeCM node)
        {
            string logID = null;

            // A log with no children yields a null id, which matches a null terminalId in
            // FindLogNodeInDictionary.
            if (node != null && node.HasChildNodes)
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
        public string GetTerminalLogStatus(DocumentProxy document, string terminalId)
        {
            string ret = null;
            XmlNodeCM dictionaryNode = XmlWithSchemaDocument.GetDictionary(document.Xml, logsNodeName);
            if (dictionaryNode != null && dictionaryNode.HasChildNodes)
            {
                XmlNodeCM logNode = null;

                foreach (XmlNodeCM node in dictionaryNode.ChildNodes)
                {
                    XmlNodeCM nodeid = XmlWithSchemaDocument.GetChildByName(node, "id");
                    // Compared without trimming the id text.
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
                        ret = status.InnerText;
                    }
                }
            }

            return ret;
        }
    }
}
