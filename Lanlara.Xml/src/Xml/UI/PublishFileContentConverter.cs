/*
 * Publishes the bytes of the file named by the node's text as a hex string, while the stored value
 * and the representation stay identical. The bytes come from the database file store when the
 * element has Lanlara:EditorParams and the schema root lacks the StoreFilesOnDisk flag, and from
 * the local file system otherwise. Document, Node and NodeSchema must be set, as InitConverter
 * does, before publishing.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanlara.DB;

namespace Lanlara.Xml.UI
{
    public class PublishFileContentConverter : CustomValueConverter
    {
        private XmlSchemaElement nodeSchema;
        private XmlNodeCM node;
        private XmlWithSchemaDocument document;

        XmlWithSchemaDocument CustomValueConverter.Document
        {
            set { document = value; }
        }

        XmlNodeCM CustomValueConverter.Node
        {
            set { node = value; }
        }

        XmlSchemaElement CustomValueConverter.NodeSchema
        {
            set { nodeSchema = value; }
        }

        string CustomValueConverter.Params
        {
            set { }
        }

        string CustomValueConverter.ConvertValueToRepresentation(string value)
        {
            return value;
        }

        string CustomValueConverter.ConvertRepresentationToValue(string representation)
        {
            return representation;
        }

        string CustomValueConverter.ConvertValueToPublishing(string value)
        {
            // The file name comes from the node, not from the value argument; an empty name
            // returns value unchanged.
            string fileName = node.InnerText;
            if (!string.IsNullOrEmpty(fileName))
            {
                byte[] fileBin;
                XmlSchema schemaRoot = XmlWithSchemaDocument.GetSchemaRoot(nodeSchema);
                bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(schemaRoot, "StoreFilesOnDisk");
                string editorParams = XmlWithSchemaDocument.GetSchemaAttribute(nodeSchema, "Lanlara:EditorParams", null);
                if (editorParams!=null && !storeFilesOnDisk)
                {
                    string editorFileName=null;
                    string group=null;
                    DatabaseUtil.SplitFileName(editorParams, out editorFileName, out group);
                    // The group part parsed from EditorParams is combined with the node's file
                    // name to form the database file name.
                    fileName = DatabaseUtil.MakeFileNameWithGroup(fileName, group);
                    fileBin = document.DBConnection.LoadFile(fileName);
                }
                else
                {
                    // The file is opened read-only while allowing other readers; a missing file
                    // makes File.Open throw.
                    using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        fileBin = reader.ReadBytes((int)reader.BaseStream.Length);
                    }
                }
                // If the database returns no bytes, the incoming value is published as it is.
                if (fileBin != null)
                {
                    value = HexCoder.FromByteToHex(fileBin);
                }
            }
            return value;
        }
    }
}
