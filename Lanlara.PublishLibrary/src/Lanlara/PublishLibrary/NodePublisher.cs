/*
 * Gathers what a terminal publish needs and hands it to TerminalPublisher. Publish takes the
 * terminal record and every top-level dictionary whose schema is marked Lanlara:Published, and
 * walks each with FindPublishFolders to collect the files and folders their values name. It then
 * passes the nodes, the collected paths, the target folder or FTP settings and its own event
 * subscribers to a new TerminalPublisher. The static helpers serve the same flow from outside.
 * ResetToDefaultAfterPublish clears flagged values once a publish is done.
 * FindPublishedFilesFromOldManifest adds files from the terminal's previous manifest so their
 * checksums can still be compared.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.Xml;

namespace Lanlara.PublishLibrary
{
    /// <summary>
    /// Publishes a terminal record: the record and the dictionaries published with every terminal
    /// become configuration files, the files and folders they name are published with them, all
    /// into the publish folder (the terminal's own subfolder when separate) or onto the FTP server.
    /// </summary>
    public class NodePublisher
    {
        private readonly DocumentProxy document;
        /// <summary>
        /// Set only by the first constructor; the DocumentProxy constructor leaves it false.
        /// </summary>
        private readonly bool fromServer;

        public NodePublisher(XmlWithSchemaDocument document, bool fromServer)
            : this(new DocumentProxy(document))
        {
            this.fromServer = fromServer;
        }

        public NodePublisher(DocumentProxy document)
        {
            this.document = document;
        }

        public event TerminalPublisher.FilePublishingHandler FilePublishing;

        public event TerminalPublisher.FilePublishedHandler FilePublished;

        public event xTag.PublishFileGenerator.BerTlvTagPublishingHandler BerTlvTagPublishing;

        public event xTag.PublishFileGenerator.BerTlvTagPublishedHandler BerTlvTagPublished;

        public string ConfigPublishFolder { get; set; }

        public bool SeparatePublishFolderForTerminal { get; set; }

        public string ConfigPublishFolderFTPAddressPort { get; set; }

        public string ConfigPublishFolderFTPLogin { get; set; }

        public string ConfigPublishFolderFTPPassword { get; set; }

        public bool ConfigPublishFolderFTPFlag { get; set; }

        public ProgressIndication Progress { get; set; }

        public bool Publish(XmlNodeCM terminalNode, string terminalId)
        {
            XmlSchemaElement terminalSchema = document.GetSchemaElement(terminalNode);
            PublishPaths publishedFolders = new PublishPaths();
            PublishPaths publishedFiles = new PublishPaths();
            // Keyed by element name. The terminal goes in first, so a dictionary with the same
            // name would replace it.
            Dictionary<string, Pair<XmlNodeCM, XmlSchemaElement>> nodes = new Dictionary<string, Pair<XmlNodeCM, XmlSchemaElement>>();

            nodes[terminalNode.Name] = new Pair<XmlNodeCM, XmlSchemaElement>(terminalNode, terminalSchema);
            // The terminal and every published dictionary feed the same two collections.
            // forceFileOnDisk is false here, so files kept in the database keep their stored
            // names.
            FindPublishFolders(publishedFolders, publishedFiles, terminalNode, terminalSchema, false, document.SchemaPath, document);
            // Document.Xml.FirstChild is the root element, and its children are the dictionaries;
            // each is checked through its schema element.
            for (XmlNodeCM dictionary = document.Xml.FirstChild.FirstChild; dictionary != null; dictionary = dictionary.NextSibling)
            {
                XmlSchemaElement dictionarySchema = document.GetSchemaElement(dictionary);
                // A dictionary without a schema element is skipped.
                if (dictionarySchema != null && document.GetSchemaAttributeInternal(dictionarySchema, "Lanlara:Published", false))
                {
                    nodes[dictionary.Name] = new Pair<XmlNodeCM, XmlSchemaElement>(dictionary, dictionarySchema);
                    FindPublishFolders(publishedFolders, publishedFiles, dictionary, dictionarySchema, false, document.SchemaPath, document);
                }
            }

            // Example: ConfigPublishFolder "C:\Pub" and terminalId "T01" with a separate folder
            // give "C:\Pub\T01"; without one every terminal publishes into "C:\Pub". RecordSize
            // defaults to 1 when the schema gives none.
            TerminalPublisher publisher = new TerminalPublisher(document)
            {
                FromServer = fromServer,
                SeparatePublishFolderForTerminal = SeparatePublishFolderForTerminal,
                TerminalName = terminalId,
                FolderName = SeparatePublishFolderForTerminal ? ConfigPublishFolder + '\\' + terminalId : ConfigPublishFolder,
                ConfigPublishFolderFTPAddressPort = ConfigPublishFolderFTPAddressPort,
                ConfigPublishFolderFTPLogin = ConfigPublishFolderFTPLogin,
                ConfigPublishFolderFTPPassword = ConfigPublishFolderFTPPassword,
                ConfigPublishFolderFTPFlag = ConfigPublishFolderFTPFlag,
                PublishedFiles = publishedFiles,
                PublishedFolders = publishedFolders,
                Progress = Progress,
                RecordSize = XmlWithSchemaDocument.GetSchemaAttribute(terminalSchema, "Lanlara:RecordSize", 1)
            };
            // The handlers subscribed at this moment are passed on. Handlers added to this
            // NodePublisher later do not reach this TerminalPublisher, and with none subscribed
            // nothing is added.
            publisher.FilePublishing += FilePublishing;
            publisher.FilePublished += FilePublished;
            publisher.BerTlvTagPublishing += BerTlvTagPublishing;
            publisher.BerTlvTagPublished += BerTlvTagPublished;
            // The result of TerminalPublisher.Publish is returned unchanged.
            return publisher.Publish(nodes);
        }

        /// <summary>
        /// Sets every value below node (node included) whose schema element says
        /// Lanlara:ResetAfterPublish back to its default; true when something changed, so the
        /// record must be saved.
        /// </summary>
        public static bool ResetToDefaultAfterPublish(XmlNodeCM node, XmlSchemaElement schemaElement, DocumentProxy doc)
        {
            bool changed = false;
            if (schemaElement != null && doc.GetSchemaAttributeInternal(schemaElement, "Lanlara:ResetAfterPublish", false))
            {
                // A schema element without a default resets the value to the empty string.
                string defaultValue = schemaElement.DefaultValue ?? "";
                // Only a value that actually differs is written, so changed stays false for values
                // already at their default.
                if (node.InnerText != defaultValue)
                {
                    doc.SetInnerText(node, defaultValue, true, false);
                    changed = true;
                }
            }
            // Children are visited whether or not this node is flagged; text and other non-element
            // nodes are skipped.
            for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
            {
                // The recursion runs for every element child, so one true result does not stop the
                // remaining children from being reset.
                if (child.NodeType == XmlNodeType.Element && ResetToDefaultAfterPublish(child, doc.GetSchemaElement(child), doc))
                    changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Collects the files (Lanlara:PublishFile) and folders (Lanlara:PublishFolder) named below
        /// node (node included). A file stored in the database keeps its stored name (with its
        /// group); a file or folder on disk is taken relative to the schema's folder.
        /// </summary>
        public static void FindPublishFolders(PublishPaths publishedFolders, PublishPaths publishedFiles, XmlNodeCM node,
            XmlSchemaElement schemaElement, bool forceFileOnDisk, string schemaPath, DocumentProxy doc)
        {
            // An empty value adds no entry for this node, but its children are still searched.
            if (schemaElement != null && !string.IsNullOrEmpty(node.InnerText))
            {
                bool isFile = doc.GetSchemaAttributeInternal(schemaElement, "Lanlara:PublishFile", false);
                bool isFolder = doc.GetSchemaAttributeInternal(schemaElement, "Lanlara:PublishFolder", false);
                if (isFile || isFolder)
                {
                    PublishInfo info = new PublishInfo
                    {
                        Node = node,
                        NodeSchema = schemaElement,
                        Compress = doc.GetSchemaAttributeInternal(schemaElement, "Lanlara:Compress", null),
                        VerifyChecksum = doc.GetSchemaAttributeInternal(schemaElement, "Lanlara:VerifyChecksum", false),
                        ForceFileOnDisk = forceFileOnDisk
                    };
                    // When both PublishFile and PublishFolder are set, the node counts as a
                    // folder.
                    if (isFolder)
                    {
                        // Folders always resolve on disk, relative to the schema's folder,
                        // whatever the storage setting.
                        publishedFolders[Util.CreateAbsolutePath(schemaPath, node.InnerText)] = info;
                    }
                    else if (Settings.Storage == Settings.StorageType.Database && !forceFileOnDisk
                             && !XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk"))
                    {
                        // This branch runs for database storage without forceFileOnDisk and
                        // without the schema's StoreFilesOnDisk flag. The file is keyed by its
                        // stored name, with the group suffix taken from EditorParams; without
                        // EditorParams the node text is used as it is.
                        string groupSuffix = null;
                        string editorParams = doc.GetSchemaAttributeInternal(schemaElement, "Lanlara:EditorParams", null);
                        if (editorParams != null)
                        {
                            string fileNameOnly;
                            // Only the group part is used; the file-name part is discarded.
                            DatabaseUtil.SplitFileName(editorParams, out fileNameOnly, out groupSuffix);
                        }
                        publishedFiles[groupSuffix != null ? DatabaseUtil.MakeFileNameWithGroup(node.InnerText, groupSuffix) : node.InnerText] = info;
                    }
                    else
                    {
                        // With disk storage, a forced disk file or the schema flag, the value
                        // becomes a path relative to the schema's folder.
                        publishedFiles[Util.CreateAbsolutePath(schemaPath, node.InnerText)] = info;
                    }
                }
            }
            // Recurses into element children with the same forceFileOnDisk and schemaPath.
            for (XmlNodeCM child = node.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.NodeType == XmlNodeType.Element)
                    FindPublishFolders(publishedFolders, publishedFiles, child, doc.GetSchemaElement(child), forceFileOnDisk, schemaPath, doc);
            }
        }

        /// <summary>
        /// Adds the files that the terminal's last manifest in folder lists (by their paths in that
        /// folder) to publishedFiles, for their checksums to be compared with what the terminal
        /// has. Nothing is added without a manifest.
        /// </summary>
        public static void FindPublishedFilesFromOldManifest(string terminalId, string folder, PublishPaths publishedFiles)
        {
            // Example: folder "C:\Pub\T01" and terminal "T01" give "C:\Pub\T01\" followed by the
            // escaped id and Manifest.mnfExt.
            string manifestPath = folder + '\\' + Util.EscapeFileName(terminalId) + Manifest.mnfExt;
            if (!File.Exists(manifestPath))
                return;
            foreach (BlockManifest block in new Manifest(manifestPath).Blocks)
            {
                // Blocks without a path are skipped; manifest paths are taken as relative to
                // folder.
                string path = string.IsNullOrEmpty(block.path) ? null : folder + '\\' + block.path;
                // Paths already collected from the record keep their own info, so current schema
                // settings win over the manifest. Entries added from the manifest have no Node and
                // always verify checksums.
                if (path != null && !publishedFiles.ContainsKey(path))
                    publishedFiles[path] = new PublishInfo { Compress = block.compress, VerifyChecksum = true };
            }
        }
    }
}
