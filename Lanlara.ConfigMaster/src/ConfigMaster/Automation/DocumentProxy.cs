/*
 * Wraps one XmlWithSchemaDocument and forwards each member unchanged to it, so callers code
 * against the proxy whichever kind of document they hold. The wrapped document is fixed at
 * construction and the proxy keeps no state of its own. Modified and ProcessNodeChangedEvents
 * write through to the document. Results, exceptions and side effects are those of the wrapped
 * document's own members.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using Lanlara.DB;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// Hands the members plug-ins and publishers use on to the document it wraps, so they work
    /// alike with the host's Document and with a plain XmlWithSchemaDocument.
    /// </summary>
    public class DocumentProxy
    {
        /// <summary>
        /// This is the proxy's only state. If null is passed to the constructor, it is kept, and
        /// every member then throws NullReferenceException when used.
        /// </summary>
        private readonly XmlWithSchemaDocument document;

        /// <summary>
        /// Accepts any XmlWithSchemaDocument, including the host's Document, since Document derives
        /// from it.
        /// </summary>
        public DocumentProxy(XmlWithSchemaDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// The cast makes the call pick the base-typed constructor; without it, the call would
        /// resolve to this same constructor.
        /// </summary>
        public DocumentProxy(Document document)
            : this((XmlWithSchemaDocument)document)
        {
        }

        public XmlSchema Schema
        {
            get { return document.Schema; }
        }

        public XmlSchemaElement SchemaRoot
        {
            get { return document.SchemaRoot; }
        }

        public string SchemaPath
        {
            get { return document.SchemaPath; }
        }

        public string SchemaVersion
        {
            get { return document.SchemaVersion; }
        }

        public XmlDocumentCM Xml
        {
            get { return document.Xml; }
        }

        public DatabaseWrapper DBConnection
        {
            get { return document.DBConnection; }
        }

        public bool Modified
        {
            get { return document.Modified; }
            // Writes go straight to the wrapped document, so clearing Modified here clears it for
            // the host as well.
            set { document.Modified = value; }
        }

        public bool ProcessNodeChangedEvents
        {
            get { return document.ProcessNodeChangedEvents; }
            // Writes go straight to the wrapped document, so turning event processing off here
            // turns it off for every user of that document.
            set { document.ProcessNodeChangedEvents = value; }
        }

        public ProgressIndication Progress
        {
            get { return document.Progress; }
        }

        public ConfigManagerSecurity ConfigManagerSecurityInstance
        {
            get { return document.ConfigManagerSecurityInstance; }
        }

        public void AddChildNode(XmlNodeCM parent, XmlNodeCM child)
        {
            document.AddChildNode(parent, child);
        }

        public bool ChangeReference(XmlNodeCM reference, XmlNodeCM newRecord)
        {
            return document.ChangeReference(reference, newRecord);
        }

        public void ChangeReferencesCollection(XmlNodeCM refCollection, List<XmlNodeCM> newReferences)
        {
            document.ChangeReferencesCollection(refCollection, newReferences);
        }

        public XmlNodeCM CreateDefaultXmlNode(XmlSchemaElement schemaElement)
        {
            return document.CreateDefaultXmlNode(schemaElement);
        }

        public XmlNodeCM CreateIntermediateNodesEx(XmlNodeCM startingNode, string[] path)
        {
            return document.CreateIntermediateNodesEx(startingNode, path);
        }

        public void FreeNode(XmlNodeCM node)
        {
            document.FreeNode(node);
        }

        public XmlNodeCM GetDictionaryRecord(CAnchor anchor)
        {
            return document.GetDictionaryRecord(anchor);
        }

        public string GetFullNodePath(XmlNodeCM node, XmlSchemaElement schemaNode, bool addIdentity)
        {
            return document.GetFullNodePath(node, schemaNode, addIdentity);
        }

        public XmlNodeCM GetIdentityNode(XmlNodeCM node, XmlSchemaElement nodeSchema, bool noParent)
        {
            return document.GetIdentityNode(node, nodeSchema, noParent);
        }

        public XmlNodeCM GetMainDictionary()
        {
            return document.GetMainDictionary();
        }

        public XmlNodeCM GetNode(string path)
        {
            return document.GetNode(path);
        }

        public XmlNodeCM GetNodeByPath(XmlNodeCM startingNode, string path)
        {
            return document.GetNodeByPath(startingNode, path);
        }

        public string GetNodePath(XmlNodeCM node, int postpone)
        {
            return document.GetNodePath(node, postpone);
        }

        public string GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, string defaultValue)
        {
            return document.GetSchemaAttributeInternal(schemaElement, attrName, defaultValue);
        }

        public bool GetSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName, bool defaultValue)
        {
            return document.GetSchemaAttributeInternal(schemaElement, attrName, defaultValue);
        }

        public XmlSchemaElement GetSchemaElement(XmlNodeCM node)
        {
            return document.GetSchemaElement(node);
        }

        public bool HasSchemaAttributeInternal(XmlSchemaElement schemaElement, string attrName)
        {
            return document.HasSchemaAttributeInternal(schemaElement, attrName);
        }

        /// <summary>
        /// Unlike the other members, this goes through the document's Xml. The copy is therefore
        /// owned by that XmlDocumentCM and can then be added under its nodes.
        /// </summary>
        public XmlNodeCM ImportNode(XmlNodeCM node, bool deep)
        {
            return document.Xml.ImportNode(node, deep);
        }

        public bool IsEnumInternal(XmlSchemaElement schemaElement)
        {
            return document.IsEnumInternal(schemaElement);
        }

        public void LoadDictionaryByFilterFromDB(XmlNodeCM nodeDictionary, List<CAnchor> filteredNodes, bool loadSubdictionariesFromTables, bool clearRecords, bool loadIdentityOnly)
        {
            document.LoadDictionaryByFilterFromDB(nodeDictionary, filteredNodes, loadSubdictionariesFromTables, clearRecords, loadIdentityOnly);
        }

        public void LoadNodeAndReferenced(XmlNodeCM dictionary, ref XmlNodeCM node)
        {
            document.LoadNodeAndReferenced(dictionary, ref node);
        }

        public void LoadRequiredOnlyReferencedNodes(XmlNodeCM dictNode, List<CAnchor> listForLoad, Dictionary<XmlNodeCM, UniqueList<CAnchor>> listDictionaries, bool loadSubdictionariesFromDatabaseTables, ProgressIndication progressI)
        {
            document.LoadRequiredOnlyReferencedNodes(dictNode, listForLoad, listDictionaries, loadSubdictionariesFromDatabaseTables, progressI);
        }

        public void RemoveAllChildren(XmlNodeCM node)
        {
            document.RemoveAllChildren(node);
        }

        public void RemoveFromChangedNodes(CAnchor anc)
        {
            document.RemoveFromChangedNodes(anc);
        }

        /// <summary>
        /// The defaults are fixed by this signature. An omitted userName passes null and both
        /// omitted flags pass true, whatever defaults the document's own method declares.
        /// </summary>
        public bool SaveNodeToDB(CAnchor anc, string userName = null, bool checkIdentity = true, bool saveReferences = true)
        {
            return document.SaveNodeToDB(anc, userName, checkIdentity, saveReferences);
        }

        /// <summary>
        /// Omitted arguments pass true for both setModified and addToUndo, as declared here,
        /// whatever defaults the document's own method declares.
        /// </summary>
        public void SetInnerText(XmlNodeCM node, string newValue, bool setModified = true, bool addToUndo = true)
        {
            document.SetInnerText(node, newValue, setModified, addToUndo);
        }
    }
}
