using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lanlara.DB;
using Lanlara.Xml;

namespace Lanlara.ConfigMaster.Automation
{
    /// <summary>
    /// The configuration open in the host: one instance for the program's life, refilled each
    /// time a configuration is opened, so plug-ins keep their event subscriptions.
    /// </summary>
    public class Document : XmlWithSchemaDocument
    {
        public Document(ConfigManagerSecurity security, DatabaseWrapper db)
            : base(false, false, security, db)
        {
        }

        public XmlWithSchemaDocument BaseDocument
        {
            get { return this; }
        }

        /// <summary>
        /// True when the value does not fit the node's simple type; reason then tells why.
        /// </summary>
        public bool IsBadValueOfSimpleType(XmlNodeCM node, string value, ref string reason)
        {
            return IsBadValueOfSimpleType(node, GetSchemaElement(node), value, ref reason);
        }

        /// <summary>
        /// The node's name as the user sees it, without the mark of a required node.
        /// </summary>
        public string GetNodeUIName(XmlNodeCM node)
        {
            return GetNodeUIName(node, GetSchemaElement(node), false);
        }

        public XmlNodeCM AddNodeClone(XmlNodeCM newParent, XmlNodeCM nodeToClone, string identityPath, string identityValue)
        {
            return AddNodeClone(newParent, nodeToClone, identityPath, identityValue, false);
        }

        /// <summary>
        /// Imports the records of an XML file, or of the data file an archive names in its comment,
        /// into the dictionary; in database storage the archive's other files (a schema among them)
        /// go into the database too.
        /// </summary>
        public ImportExportResult Import(string path, XmlNodeCM dictionary, out string message)
        {
            string xmlPath;
            UncompressImportData(path, out xmlPath);
            List<string> otherFiles = null;
            if (isDataBase && xmlPath != path)
            {
                otherFiles = new List<string>(Directory.GetFiles(Path.GetDirectoryName(xmlPath)));
                otherFiles.Remove(xmlPath);
            }
            return Import(File.ReadAllText(xmlPath), dictionary, true, true, otherFiles, out message);
        }

        /// <summary>
        /// Writes the records as a document of their own: the root element with each dictionary as
        /// it is in memory, the records' own dictionaries holding only these records (so the
        /// dictionaries they publish with and refer to come along).
        /// </summary>
        public void ExportNodesToWriter(List<XmlNodeCM> nodes, XmlTextWriter writer)
        {
            writer.WriteStartElement(Xml.DocumentElement.Name);
            for (XmlNodeCM dictionary = Xml.DocumentElement.FirstChild; dictionary != null; dictionary = dictionary.NextSibling)
            {
                List<XmlNodeCM> records = nodes.FindAll(node => node.ParentNode == dictionary);
                if (records.Count == 0)
                {
                    dictionary.WriteTo(writer);
                    continue;
                }
                writer.WriteStartElement(dictionary.Name);
                foreach (XmlNodeCM node in records)
                {
                    node.WriteTo(writer);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Flush();
        }

        /// <summary>
        /// Saves one dictionary to the database, or the whole document to its file when it is not
        /// stored in a database.
        /// </summary>
        public void SaveDictionary(string name, bool dropDictionary, bool forceSave)
        {
            if (DBConnection != null && DBConnection.IsOpened)
            {
                SaveDictionaryToDB(name, dropDictionary, forceSave);
            }
            else if (!string.IsNullOrEmpty(XmlPath))
            {
                Save(XmlPath, forceSave);
            }
        }
    }
}
