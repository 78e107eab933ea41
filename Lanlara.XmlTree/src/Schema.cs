/*
 * Loads an XML schema from a file, a stream or a string into a tree of SchemaType objects, and
 * writes it back either by regenerating the whole file or by patching the original. Both loading
 * constructors compile the schema set, pass the first top-level element of each schema to Load,
 * and record the schema in MainSchema; the path constructor also adds top-level simple types as
 * children. Save and SaveAs regenerate the file through WriteToFile, while SaveAsXml patches
 * changed captions, names and documentation into the existing file. SchemaPath is the state the
 * save methods share: when it is empty, a save dialog fills it before writing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Schema;
using System.Xml.XPath;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Lanlara.Xml;

namespace Lanlara.XmlTree
{
    public class Schema : ComplexType
    {
        /// <summary>
        /// Set by the path constructor and by a confirmed save dialog; null for schemas built from
        /// a stream or a string, so their first Save asks for a file.
        /// </summary>
        public string SchemaPath { get; private set; }
        /// <summary>
        /// Ends up holding the last schema enumerated from the compiled set.
        /// </summary>
        public XmlSchema MainSchema { get; private set; }

        /// <summary>
        /// Contructor
        /// </summary>
        public Schema()
            : base()
        {
        }

        /// <summary>
        /// Contructor
        /// </summary>
        /// <param name="schemaPath">Full path to schema</param>
        protected Schema(string schemaPath)
        {
            SchemaPath = schemaPath;
            // Passing null as the namespace makes the set use the schema's own targetNamespace.
            // Compile runs before the schemas are walked so that included and imported schemas are
            // resolved, and a schema that fails to compile throws here.
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            using (StreamReader reader = new StreamReader(SchemaPath))
            {
                schemaSet.Add(null, XmlReader.Create(reader));
                schemaSet.Compile();
            }

            // Every compiled schema, including imported ones, is visited, and MainSchema is
            // overwritten on each pass.
            foreach (XmlSchema schema in schemaSet.Schemas())
            {
                // by tag type
                foreach (XmlSchemaElement element in schema.Elements.Values)
                {
                    // The break limits loading to the first global element of each schema; other
                    // global elements are not loaded as roots.
                    Load(element);
                    break;
                }
                // by simple type
                for (int i = 0; i < schema.Items.Count; i++)
                {
                    // Only top-level simple types are picked up here, and each is wrapped and
                    // attached with this schema as its parent, so it sits beside the loaded
                    // element.
                    XmlSchemaSimpleType tempSType = schema.Items[i] as XmlSchemaSimpleType;
                    if (tempSType != null)
                    {
                        SchemaType SType = new SimpleType(tempSType);
                        SType.Parent = this;
                        Children.Add(SType);
                    }
                }
                MainSchema = schema;
            }
            LocalizationName = GetElementLocalizationName();
        }

        protected Schema(Stream schemaStream)
        {
            SchemaPath = null;
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            using (StreamReader reader = new StreamReader(schemaStream))
            {
                schemaSet.Add(null, XmlReader.Create(reader));
                schemaSet.Compile();
            }

            // Loads the same way as the path constructor, except that top-level simple types are
            // not added as children.
            foreach (XmlSchema schema in schemaSet.Schemas())
            {
                // by tag type
                foreach (XmlSchemaElement element in schema.Elements.Values)
                {
                    Load(element);
                    break;
                }
                MainSchema = schema;
            }
            LocalizationName = GetElementLocalizationName();
        }

        /// <summary>
        /// Save schema
        /// </summary>
        /// <returns>
        /// true - saved successfully,
        /// false - not saved.
        /// </returns>
        public bool Save()
        {
            // Returns false only when no path is known and the user cancels the dialog; otherwise
            // the whole file is regenerated.
            if (String.IsNullOrEmpty(SchemaPath))
            {
                if (SelectFileToSave())
                {
                    WriteToFile();
                }
                else
                {
                    return false;
                }
            }
            else
            {
                WriteToFile();
            }
            return true;
        }

        /// <summary>
        /// Save schema as...
        /// </summary>
        public void SaveAs()
        {
            // Always prompts, even when a path is known; on cancel nothing is written and
            // SchemaPath keeps its old value.
            if (SelectFileToSave())
            {
                WriteToFile();
            }
        }

        private void WriteToFile()
        {
            // Overwrites the file at SchemaPath with a fixed header that declares the xs and
            // Lanlara prefixes, then Save(sw, 1) writes the type tree as the body before the
            // closing tag.
            using (StreamWriter sw = new StreamWriter(SchemaPath))
            {
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                sw.WriteLine("<xs:schema targetNamespace=\"http://tempuri.org/XMLSchema.xsd\" elementFormDefault=\"qualified\"");
                sw.WriteLine("\txmlns=\"http://tempuri.org/XMLSchema.xsd\" xmlns:mstns=\"http://tempuri.org/XMLSchema.xsd\"");
                sw.WriteLine("\txmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:Lanlara=\"http://tempuri.org/Lanlara.xsd\"");
                sw.WriteLine("\tLanlara:CaptionIsName=\"true\">");
                Save(sw, 1);
                sw.WriteLine("</xs:schema>");
            }
        }

        /// <summary>
        /// Select filename
        /// </summary>
        /// <returns>
        /// true - filename is selected,
        /// false - not selected
        /// </returns>
        private bool SelectFileToSave()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Title = Lanlara.Xml.Messages.Get("SelectFileForSaveSchemaLocalizationManager");
            sfd.Filter = "Schema files (*.xsd)|*.xsd";
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                // The chosen path is kept, so later Save and SaveAsXml calls write to it without
                // asking.
                SchemaPath = sfd.FileName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Save schema as xml
        /// </summary>
        /// <returns>
        /// true - saved successfully,
        /// false - not saved.
        /// </returns>
        public bool SaveAsXml()
        {
            // With a known path, the original file is loaded and only the changed values are
            // rewritten; false comes back only when no path is known and the dialog is canceled.
            if (String.IsNullOrEmpty(SchemaPath))
            {
                if (SelectFileToSave())
                {
                    WriteToFile();
                }
                else
                {
                    return false;
                }
            }
            else
            {
                WriteToFileAsXml();
            }
            return true;
        }

        private void WriteToFileAsXml()
        {
            //find old schema
            //replace changed elements
            //save schema
            XmlDocument xd = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities; preserved
            // whitespace keeps the whitespace nodes of the original file.
            xd.XmlResolver = null;
            xd.PreserveWhitespace = true;
            xd.Load(SchemaPath);
            // The file is rewritten only when at least one attribute or documentation text was
            // set.
            if (ReplaceAttributes(xd, Children))
            {
                XmlWriterSettings xws = new XmlWriterSettings();
                xws.Indent = true;
                xws.OmitXmlDeclaration = false;
                xws.NewLineOnAttributes = true;
                xws.IndentChars = "\t";
                xws.CloseOutput = true;
                StringBuilder sb = new StringBuilder();
                using(XmlWriter tempXW = XmlWriter.Create(sb, xws))
                    xd.WriteTo(tempXW);
                // Writing goes to a separate .new file, and File.Replace then swaps it over the
                // original, so a failure during writing leaves the original file as it was; null
                // means no backup copy is kept.
                using (XmlWriter xw = XmlWriter.Create(SchemaPath + ".new", xws))
                {
                    xd.WriteTo(xw);
                    xw.Close();
                }
                System.IO.File.Replace(SchemaPath + ".new", SchemaPath, null);
            }
        }

        /// <summary>
        /// Walks the whole tree depth first. For each item flagged Modified, it finds the item's
        /// definition in the loaded document by its element path, sets Lanlara:Caption and
        /// Lanlara:Name when they are non-empty, and replaces the text of an existing
        /// xs:annotation/xs:documentation node. An empty caption or name leaves that attribute as
        /// it was, documentation is never added where no such node exists, and items whose
        /// definition is not found are skipped. Returns true when anything was set at any depth.
        /// </summary>
        private static bool ReplaceAttributes(XmlDocument document, List<SchemaType> children)
        {
            bool haveChanges = false;
            foreach (SchemaType item in children)
            {
                if (item.Modified)
                {
                    XmlNode changedChildNode = XmlWithSchemaDocument.GetSchemaTypeDef(document.DocumentElement, SchemaType.GetElementPath(item));
                    if (changedChildNode != null)
                    {
                        if (!String.IsNullOrEmpty(item.Caption))
                        {
                            XmlWithSchemaDocument.SetXmlAttribute(changedChildNode, "Lanlara:Caption", item.Caption);
                            haveChanges = true;
                        }
                        if (!String.IsNullOrEmpty(item.Name))
                        {
                            XmlWithSchemaDocument.SetXmlAttribute(changedChildNode, "Lanlara:Name", item.Name);
                            haveChanges = true;
                        }
                        if (changedChildNode.HasChildNodes)
                        {
                            XmlNode node = XmlWithSchemaDocument.GetNode(changedChildNode, "xs:annotation/xs:documentation");
                            if (node != null)
                            {
                                node.InnerText = item.Documentation;
                                haveChanges = true;
                            }
                        }
                    }
                }
                // Children of complex types are visited even when the parent itself is not
                // modified.
                if (item is ComplexType)
                {
                    haveChanges |= ReplaceAttributes(document, (item as ComplexType).Children);
                }
            }
            return haveChanges;
        }

        /// <summary>
        /// Show "Open File Dialog..."
        /// </summary>
        /// <returns>Opened schema</returns>
        public static Schema Open()
        {
            // Returns null when the dialog is canceled, so callers must check the result.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = Lanlara.Xml.Messages.Get("SelectSchemaForNewDoc");
            ofd.Filter = "Schema files (*.xsd)|*.xsd";
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                return new Schema(ofd.FileName);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Open by path
        /// </summary>
        /// <param name="schemaPath">Path with filename</param>
        /// <returns>Opened schema</returns>
        public static Schema Open(string schemaPath)
        {
            return new Schema(schemaPath);
        }

        /// <summary>
        /// Open from string
        /// </summary>
        /// <returns>Opened schema</returns>
        public static Schema OpenAsString(string schemaAsString)
        {
            Schema schema;
            // The string is encoded as UTF-8 and read through the stream constructor, so the
            // resulting schema has no SchemaPath.
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(schemaAsString);
            using (MemoryStream stream = new MemoryStream(byteArray)) {
                schema = new Schema(stream);
            }
            return schema;
        }
    }
}
