using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.Xml;

namespace Lanlara.ConverterLibrary
{
    // Store typed converter node names to merge.
    // Типизированные параметры для конвертера объединения имен узлов.
    public class ConvertMergeNodesParameters : IConvertParameters
    {
        public ConvertAction GetAction()
        {
            return new ConvertMergeNodes(this);
        }

        /// <summary>
        /// Each entry is a schema path; records on that path are copied from the freshly loaded
        /// document into the target.
        /// </summary>
        public List<String> NamesForMerge = new List<String>();
    }

    // Conditional changeinc records in XML document:
    // if such node exists - it will be replaced with the new one;
    // else - new node will be addded
    // Conditions: xsd type and datatype of node in whole
    // Условное изменение записей: если запись по указанному пути существует, то заменить ее на новую или
    // если записи по указанному пути не существуют, то добавить ее.
    // Условием являются критерии: тип xsd и dataType записи в целом.
    public class ConvertMergeNodes : ConvertAction
    {
        private const int pageNodeSize = 200;

        internal ConvertMergeNodes(IConvertParameters p) : base(p) { }

        protected override void ActionFunction(XmlNodeCM node, XmlWithSchemaDocument document)
        {
            // This runs once per call and ignores the node argument, so it should be applied once
            // per document; every call reloads from the database.
            XmlWithSchemaDocument oldNewDocument = LoadOldNewDocument(document);
            // Если нода из списка для слияния, то согласно ключам ищем такой же ключ в старом документе приводим его к пути
            // после чего добавляем значения из старого в целевой документ.
            foreach (string nodeName in ((ConvertMergeNodesParameters)this.parameters).NamesForMerge)
            {
                // Получаем все похожие ноды, которые могут иметь дублирующиешя записи
                List<XmlNodeCM> oldNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(oldNewDocument.Xml, nodeName);
                List<XmlNodeCM> nodes = XmlWithSchemaDocument.GetNodesBySchemaPath(document.Xml, nodeName);
                // Для каждой такой ноды ищем соответствествующую ей в списке обрабатываемых
                foreach (XmlNodeCM oldNode in oldNodes)
                {
                    XmlNodeCM replacedNode = null;

                    CAnchor oldAnchor = XmlWithSchemaDocument.GetRecordAnchor(oldNode);
                    // Records are matched by anchor when the loaded record has one, otherwise by
                    // equal InnerText; the first match wins, and no match leads to an add instead
                    // of a replace.
                    foreach (XmlNodeCM searchNode in nodes) // Search each node in target document node list
                    {
                        CAnchor tempAnchor = XmlWithSchemaDocument.GetRecordAnchor(searchNode);
                        if (!oldAnchor.IsEmpty())
                        {
                            if (oldAnchor == tempAnchor)
                            {
                                replacedNode = searchNode;
                                break;
                            }
                        }
                        else // Search in node comparsion types
                        {
                            if (oldNode.InnerText == searchNode.InnerText)
                            {
                                replacedNode = searchNode;
                                break;
                            }
                        }
                    }

                    // Ищем родительские ноды в новом документе согласно пути родительского узла
                    String oldParentPath = XmlWithSchemaDocument.GetFullNodePath(oldNode.ParentNode);
                    XmlNodeCM newParentNode = XmlWithSchemaDocument.GetNode(document.Xml, oldParentPath);
                    // The record is copied into the target document, because a node can only be
                    // inserted into the document that owns it.
                    XmlNodeCM copiedNode = XmlWithSchemaDocument.InterdocCopy(document.Xml, oldNode);

                    // A copy with no anchor gets a fresh one, so it can be matched by anchor the
                    // next time.
                    if (XmlWithSchemaDocument.GetRecordAnchor(copiedNode).IsEmpty())
                    {
                        XmlWithSchemaDocument.SetRecordAnchor(copiedNode, CAnchor.CreateNew());
                    }

                    if (replacedNode == null)
                    {
                        document.AddChildNode(newParentNode, copiedNode);
                    }
                    else
                    {
                        // newParentNode is found by the path of the old parent; a missing parent
                        // on this path is not checked for here.
                        newParentNode.ReplaceChild(copiedNode, replacedNode);
                    }
                }
            }
        }

        private static XmlWithSchemaDocument LoadOldNewDocument(XmlWithSchemaDocument newDocument)
        {
            // A second, empty document is built on the same schema and connection, and then filled
            // from the database.
            XmlWithSchemaDocument oldNewDocument = new XmlWithSchemaDocument(newDocument.Schema, false, false, newDocument.ConfigManagerSecurityInstance, newDocument.DBConnection);

            Dictionary<XmlNodeCM, UniqueList<CAnchor>> loadedAnchorsByParent = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();

            HashSet<XmlNodeCM> loadedNodes = new HashSet<XmlNodeCM>();

            // Load all referenced if parent node for referenced is [ForceLoadAllWhenPaging=true]
            // ForceLoadAllWhenPaging is atribute with controls loading mode:
            // full dictionary or referenced nodes only.
            // По умолчанию нода грузит только ссылающихся на нее. Этот флаг зануляет такое поведение.
            // Это поведение введено из-за глюков кэша словаря в памяти, так как название словаря не всегда отражает тип записи в нем.
            foreach (XmlNodeCM rootChild in oldNewDocument.Xml.ChildNodes)
            {
                for (XmlNodeCM firstChild = rootChild.FirstChild; firstChild != null; firstChild = firstChild.NextSibling)
                {
                    XmlSchemaElement schemaNode = oldNewDocument.GetSchemaElement(firstChild);
                    bool forceAllLoading = oldNewDocument.GetSchemaAttributeInternal(schemaNode, "Lanlara:ForceLoadAllWhenPaging", false) || 
                        oldNewDocument.GetSchemaAttributeInternal(schemaNode, "Lanlara:Published", false);

                    if (!forceAllLoading)
                    {
                        // Force loading for small dictionaries (less than one page)
                        int records = oldNewDocument.DBConnection.GetNumberOfRecords(schemaNode.Name);
                        // With a page size of 200, a dictionary holding 150 records is loaded
                        // whole, while one holding 500 loads only the records that are referenced.
                        if (records < pageNodeSize)
                        {
                            forceAllLoading = true;
                        }
                    }

                    if (forceAllLoading)
                    {
                        // Load from db node dictionary
                        oldNewDocument.LoadDictionaryFromDB(firstChild, null, null, null, 0, 0, true, true, default(DictionarySortType), false);
                        loadedNodes.Add(firstChild);
                        // Load all referenced values in document 
                        for (XmlNodeCM secondChild = firstChild.FirstChild; secondChild != null; secondChild = secondChild.NextSibling)
                        {
                            // The anchors that fully loaded records point to are gathered by
                            // parent, so the referenced records can be loaded afterwards.
                            oldNewDocument.GetAnchorsReferencedFrom(secondChild, loadedAnchorsByParent);
                        }
                    }
                }
                // Referenced records are loaded once per root child, using the anchors gathered so
                // far; loadedNodes keeps fully loaded dictionaries from being loaded twice.
                if (loadedAnchorsByParent.Count > 0) // Process loading
                {
                    Dictionary<XmlNodeCM, UniqueList<CAnchor>> referencedAnchorsByParent = new Dictionary<XmlNodeCM, UniqueList<CAnchor>>();
                    oldNewDocument.LoadOnlyReferencedNodes(loadedAnchorsByParent, referencedAnchorsByParent, false, null, loadedNodes, false, oldNewDocument.Progress);
                }
            }
            return oldNewDocument;
        }
    }
}
