/*
 * Publishes a terminal's configuration. For each selected document node it picks a TLV file
 * generator, which is either the default one or one loaded from an "assembly#type" schema
 * attribute. It lets the xTag file generator encode the node through that generator and collects
 * the block manifests that come back. All files are first written into a temporary folder. The
 * combined manifest is then generated there, and the files are either copied to the configured
 * output folder or uploaded over FTP on a worker thread. Settings held here are forwarded to
 * whichever generator exists and copied again into each new one, while file events let subscribers
 * rename, cancel or observe files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using Lanlara.ConfigMaster.Automation;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.PublishLibrary {
    /// <summary>
    /// An instance keeps one current generator at a time, and both Publish and
    /// ProcessTerminalResponse replace it from schema attributes. Settings assigned here reach
    /// those generators because every new generator receives the stored values.
    /// </summary>
    public class TerminalPublisher {
        #region Events

        public delegate void FilePublishingHandler(FilePublishingHandlerArgs args);

        /// <summary>
        /// Relayed from the per-node xTag generator, and only while that node is being generated.
        /// </summary>
        public event xTag.PublishFileGenerator.BerTlvTagPublishingHandler BerTlvTagPublishing;

        public event xTag.PublishFileGenerator.BerTlvTagPublishedHandler BerTlvTagPublished;

        /// <summary>
        /// Событие, возникающее прямо перед публикацией файла
        /// Подписчик имеет право:
        ///     1) задать другое имя файла - для этого достаточно задать значение свойства FileName аргумента события
        ///     2) отменить публикацию данного файла - для этого достаточно задать значение свойства Cancel в true
        /// </summary>
        public event FilePublishingHandler FilePublishing;

        public delegate void FilePublishedHandler(FilePublishedHandlerArgs args);

        /// <summary>
        /// Событие, возникающее сразу после публикации файла
        /// </summary>
        public event FilePublishedHandler FilePublished;

        /// <summary>
        /// Handlers attached here are added to a generator only when it is created, so a subscriber
        /// added after PublisherName was last set is not called by that generator.
        /// </summary>
        public event TLVFileGenerator.PrintMessageHandler PrintMessage;
        
        /// <summary>
        /// FileName is a mutable field so that subscribers can replace the name the generator is
        /// about to use.
        /// </summary>
        public class FilePublishingHandlerArgs : CancellableHandlerArgs
        {
            public string FileName;
            public readonly XmlNodeCM Node;

            internal FilePublishingHandlerArgs(string fileName, XmlNodeCM node) {
                FileName = fileName;
                Node = node;
            }
        }

        /// <summary>
        /// FileName is the generated file and FileNameShort is the block's manifest path; Node is
        /// the block's node or, without one, the terminal node.
        /// </summary>
        public class FilePublishedHandlerArgs : CancellableHandlerArgs
        {
            public string FileName;
            public string FileNameShort;
            public readonly XmlNodeCM Node;

            internal FilePublishedHandlerArgs(string fileName, string fileNameShort, XmlNodeCM node) {
                FileName = fileName;
                FileNameShort = fileNameShort;
                Node = node;
            }
        }
        #endregion

        /// <summary>
        /// Handed to every generator created, and read here for the schema attributes that choose
        /// publishers and manifest flags.
        /// </summary>
        private readonly DocumentProxy document;
        /// <summary>
        /// Null until PublisherName is first set, so property setters forward values only while it
        /// exists.
        /// </summary>
        private TLVFileGenerator generator;

        /// <summary>
        /// Path to where publish files
        /// </summary>
        private string folderName = Directory.GetCurrentDirectory();
        /// <summary>
        /// The setter appends a backslash to a non-empty value so that later code can join names by
        /// plain concatenation, e.g. "C:\out" becomes "C:\out\" and then "C:\out\T1". An empty
        /// string stays empty.
        /// </summary>
        public string FolderName {
            set {
                folderName = value;
                if ((folderName.Length > 0) && (folderName[folderName.Length - 1] != '\\')) folderName += '\\';
                if (generator != null) generator.FolderName = folderName;
            }
            get { return folderName; }
        }

        private string _publisherParams;
        private string configPublishFolderFTPAddressPort;
        /// <summary>
        /// Each FTP property stores its value and forwards it at once when a generator exists; a
        /// generator created later receives it from the PublisherName setter.
        /// </summary>
        public string ConfigPublishFolderFTPAddressPort
        {
            set
            {
                configPublishFolderFTPAddressPort = value;
                if (generator != null) generator.ConfigPublishFolderFTPAddressPort = configPublishFolderFTPAddressPort;
            }
            get
            {
                return configPublishFolderFTPAddressPort;
            }
        }
        private string configPublishFolderFTPLogin;
        public string ConfigPublishFolderFTPLogin
        {
            set
            {
                configPublishFolderFTPLogin = value;
                if (generator != null) generator.ConfigPublishFolderFTPLogin = configPublishFolderFTPLogin;
            }
            get
            {
                return configPublishFolderFTPLogin;
            }
        }
        private string configPublishFolderFTPPassword;
        public string ConfigPublishFolderFTPPassword
        {
            set
            {
                configPublishFolderFTPPassword = value;
                if (generator != null) generator.ConfigPublishFolderFTPPassword = configPublishFolderFTPPassword;
            }
            get
            {
                return configPublishFolderFTPPassword;
            }
        }
        private bool configPublishFolderFTPFlag = false;
        public bool ConfigPublishFolderFTPFlag
        {
            set
            {
                configPublishFolderFTPFlag = value;
                if (generator != null) generator.ConfigPublishFolderFTPFlag = configPublishFolderFTPFlag;
            }
            get
            {
                return configPublishFolderFTPFlag;
            }
        }

        /// <summary>
        /// Имя терминала, конфигурация которого публикуется
        /// </summary>
        private string terminalName = "";
        public string TerminalName {
            set {
                terminalName = value;
                if (generator != null) generator.TerminalName = terminalName;
            }
            get { return terminalName; }
        }

        /// <summary>
        /// Write-only from outside; the values are handed to each new generator and assigned again
        /// before ProcessTerminalResponse.
        /// </summary>
        public PublishPaths PublishedFiles { private get; set; }
        public PublishPaths PublishedFolders { private get; set; }

        private int recordSize = 1;
        /// <summary>
        /// Write-only with a default of 1; the manifest later reads the size back from the
        /// generator.
        /// </summary>
        public int RecordSize {
            set {
                recordSize = value;
                if (generator != null) generator.RecordSize = recordSize;
            }
        }

        /// <summary>
        /// A null or empty value selects the built-in TLVFileGenerator; any other value must have
        /// the form "assembly#type", e.g. "Plugin.dll#Ns.Gen".
        /// </summary>
        public string PublisherName {
            set {
                if (string.IsNullOrEmpty(value)) {
                    generator = new TLVFileGenerator();
                } else {
                    // A value without exactly one '#', such as "a.dll" or "a#b#c", is reported
                    // through MessagesGUI.
                    string[] publisher = value.Split(new[] {'#'});
                    if (publisher.Length != 2) {
                        MessagesGUI.ThrowMessage("InvalidDialogTypeRef");
                    }
                    string dll = publisher[0];
                    // A path starting with a drive letter and colon, or with two backslashes, is
                    // used as it is; any other path is resolved against the folder of the
                    // executing assembly.
                    if (!(Char.IsLetter(dll[0]) && dll[1] == ':')) {
                        if (!(dll[0] == '\\' && dll[1] == '\\')) {
                            dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + '\\' + dll;
                        }
                    }
                    string type = publisher[1];
                    // The created type must derive from TLVFileGenerator, otherwise the cast on
                    // the next line throws InvalidCastException.
                    ObjectHandle handle = Activator.CreateInstanceFrom(dll, type);
                    generator = (TLVFileGenerator) handle.Unwrap();
                }
                // A new generator starts without settings, so every value held here is copied in,
                // including the current params, which the PublisherParams setter may overwrite
                // right after.
                if (generator != null) {
                    generator.Document = document;
                    generator.Params = _publisherParams;
                    // Lets FilePublishing subscribers rename or cancel each block file the
                    // generator is about to write.
                    generator.NewFileNameForBlock += MakeNewFileName;
                    generator.FolderName = folderName;
                    generator.SeparatePublishFolderForTerminal = SeparatePublishFolderForTerminal;
                    generator.RecordSize = recordSize;
                    generator.TerminalName = terminalName;
                    generator.PublishedFiles = PublishedFiles;
                    generator.PublishedFolders = PublishedFolders;
                    generator.FromServer = FromServer;
                    generator.ConfigPublishFolderFTPFlag = configPublishFolderFTPFlag;
                    generator.ConfigPublishFolderFTPAddressPort = configPublishFolderFTPAddressPort;
                    generator.ConfigPublishFolderFTPLogin = configPublishFolderFTPLogin;
                    generator.ConfigPublishFolderFTPPassword = configPublishFolderFTPPassword;
                    generator.PrintMessage += PrintMessage;
                }
            }
        }

        public string PublisherParams {
            set {
                _publisherParams = value;
                if (generator != null) generator.Params = _publisherParams;
            }
        }

        /// <summary>
        /// Индикатор прогресса публикации. 
        /// В процессе публикации на FTP Progress.Progress_Step() может быть вызван несколько раз.
        /// </summary>
        public ProgressIndication Progress { get; set; }

        public bool SeparatePublishFolderForTerminal { get; set; }

        public bool FromServer { get; set; }

        public TerminalPublisher(DocumentProxy doc) {
            document = doc;
        }

        /// <summary>
        /// Returns false only when the FTP worker throws; exceptions thrown elsewhere in this
        /// method reach the caller. FolderName points at the temporary folder for the whole run and
        /// is restored in the outer finally, even on error.
        /// </summary>
        public bool Publish(Dictionary<string, Pair<XmlNodeCM, System.Xml.Schema.XmlSchemaElement>> nodes)
        {
            bool result = true;
            string oldFolder = FolderName;
            // The temporary folder name joins the terminal name, the output folder's hash and the
            // current thread id in hex, e.g. "T1_1A2B3C4D_7", so runs for different folders or on
            // different threads write to different places.
            string tempFolderName = Util.GetTempFolder(String.Format("{0}_{1:X}_{2:X}",
                TerminalName,
                oldFolder.GetHashCode(),
                Thread.CurrentThread.ManagedThreadId), false);

            // The real output folder and its terminal subfolder are created before the generator
            // is pointed at the temporary folder, because the copy step later writes into them.
            if (!Directory.Exists(FolderName))
            {
                try
                {
                    Directory.CreateDirectory(FolderName);
                }
                catch (Exception)
                {
                    MessagesGUI.ThrowMessage("CannotCreateFolder", FolderName);
                }
            }

            string folderNameNew = FolderName + Util.EscapeFileName(TerminalName);
            if (!Directory.Exists(folderNameNew))
            {
                try
                {
                    Directory.CreateDirectory(folderNameNew);
                }
                catch (Exception)
                {
                    MessagesGUI.ThrowMessage("CannotCreateFolder", folderNameNew);
                }
            }
            try
            {
                // Through the setter this also redirects the current generator, and generators
                // created later in the loop take the temporary folder as well.
                FolderName = tempFolderName;
                if (string.IsNullOrEmpty(tempFolderName))
                {
                    MessagesGUI.ThrowMessage("CannotCreateFolder", TerminalName);
                }
                // The same terminal subfolder is made inside the temporary folder.
                string folderNameNewTid = FolderName + Util.EscapeFileName(TerminalName);
                if (!Directory.Exists(folderNameNewTid))
                {
                    try
                    {
                        Directory.CreateDirectory(folderNameNewTid);
                    }
                    catch (Exception)
                    {
                        MessagesGUI.ThrowMessage("CannotCreateFolder", folderNameNewTid);
                    }
                }
                List<Pair<string, string>> additionalFlagsToManifest = new List<Pair<string, string>>();
                // The attribute lists extra flags as alternating names and values separated by
                // '|'. For example, "A|1|B|2" gives (A,1) and (B,2), and an odd trailing item such
                // as the "C" in "A|1|C" is dropped.
                string schemaValue = XmlWithSchemaDocument.GetSchemaAttribute(document.Schema, "Lanlara:AddFlagsToManifest");
                if (!string.IsNullOrEmpty(schemaValue))
                {
                    var flags = new List<string>(schemaValue.Split('|'));
                    for (int i = 0; i < flags.Count - 1; i += 2)
                    {
                        additionalFlagsToManifest.Add(new Pair<string, string>(flags[i], flags[i + 1]));
                    }
                }
                List<BlockManifest> blockManifests = new List<BlockManifest>();
                foreach (string nodeName in nodes.Keys)
                {
                    // Each node's schema element may name its own publisher, so the generator is
                    // rebuilt per node and a new generator does not keep files from earlier nodes
                    // unless the generator implementation does.
                    PublisherName = document.GetSchemaAttributeInternal(nodes[nodeName].Second, "Lanlara:Publisher", null);
                    // Set after PublisherName, so it replaces the previous node's params that the
                    // new generator has just received.
                    PublisherParams = document.GetSchemaAttributeInternal(nodes[nodeName].Second, "Lanlara:PublisherParams", null);

                    // Each node gets its own xTag generator, and its tag events are relayed to
                    // this publisher's subscribers only for the duration of this node.
                    var fileGenerator = new xTag.PublishFileGenerator(nodes[nodeName].First);
                    try
                    {
                        fileGenerator.BerTlvTagPublishing += fileGenerator_BerTlvTagPublishing;
                        fileGenerator.BerTlvTagPublished += fileGenerator_BerTlvTagPublished;

                        fileGenerator.IsWorkWithFiles = false;
                        fileGenerator.Generator = generator;
                        // The second argument is true when the node has no child nodes.
                        var data = fileGenerator.Generate(new List<XmlNodeCM>(), !nodes[nodeName].First.HasChildNodes);

                        // A null manifest means the node contributes no block of its own.
                        var manifest = generator.GenerateConfig(nodeName, nodes[nodeName].First, data);
                        if (manifest != null)
                        {
                            // Flags are appended in a fixed order: AddToManifest nodes,
                            // ReturnValueAfterLoading nodes, DSVersion when publishing from the
                            // server, SchemaVersion, then the schema-wide flags.
                            manifest.additionalFlags.AddRange(FindAddToManifest(nodes[nodeName].First));
                            manifest.additionalFlags.AddRange(FindReturnValueAfterLoading(nodes[nodeName].First));
                            if (FromServer)
                            {
                                manifest.additionalFlags.Add(new Pair<string, string>("DSVersion", Assembly.GetEntryAssembly().GetName().Version.ToString()));
                            }
                            manifest.additionalFlags.Add(new Pair<string, string>("SchemaVersion", document.SchemaVersion));
                            manifest.additionalFlags.AddRange(additionalFlagsToManifest);
                            blockManifests.Add(manifest);
                        }
                    }
                    finally
                    {
                        fileGenerator.BerTlvTagPublishing -= fileGenerator_BerTlvTagPublishing;
                        fileGenerator.BerTlvTagPublished -= fileGenerator_BerTlvTagPublished;
                    }
                }
                // Called once after all nodes, on the generator left by the last node. Its blocks
                // receive DSVersion but none of the per-node flags or SchemaVersion.
                var res = generator.GenerateFiles();
                if (FromServer)
                {
                    foreach (var blockManifest in res)
                    {
                        blockManifest.additionalFlags.Add(new Pair<string, string>("DSVersion", Assembly.GetEntryAssembly().GetName().Version.ToString()));
                    }
                }
                blockManifests.AddRange(res);

                // The compressed volume is built from all blocks gathered so far, before any are
                // removed below.
                generator.GenerateCompressedVolume(blockManifests);

                var terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(generator.Document, generator.TerminalName);
                bool withLoadFlags = true;
                // When the terminal node or its load-parameters flag node is missing,
                // withLoadFlags stays true.
                XmlNodeCM loadFlagsFlagNode = terminalNode != null ? NodeNamesResolverStatic.GetLoadParametersFlagNode(terminalNode, generator.Document) : null;
                if (loadFlagsFlagNode != null)
                {
                    // The flag counts as off if either its enumeration value or its raw text is
                    // "0".
                    if (XmlWithSchemaDocument.GetEnumerationValue(loadFlagsFlagNode.InnerText, generator.Document.GetSchemaElement(loadFlagsFlagNode)) == "0" || loadFlagsFlagNode.InnerText == "0")
                    {
                        withLoadFlags = false;
                    }
                }

                if (!withLoadFlags)
                {
                    // Config and compressed-config blocks are removed, and i steps back so that
                    // the next block is not skipped. Their flags move to the first remaining
                    // block, or to an Unknown placeholder if the list has become empty. For
                    // example, [Config(f1), Data] becomes [Data with f1] and [Config(f1)] becomes
                    // [Unknown with f1]; the placeholder is not a config type, so the loop never
                    // removes it.
                    for (int i = 0; i < blockManifests.Count; i++)
                    {
                        var rec = blockManifests[i];
                        if (rec.type == (int)BlockManifest.BlockType.Config || rec.type == (int)BlockManifest.BlockType.CompressesConfigs)
                        {
                            blockManifests.RemoveAt(i);
                            i--;
                            if (blockManifests.Count > 0)
                            {
                                blockManifests[0].additionalFlags.AddRange(rec.additionalFlags);
                            }
                            else
                            {
                                var blankRecord = new BlockManifest
                                {
                                    type = (int)BlockManifest.BlockType.Unknown
                                };
                                blankRecord.additionalFlags.AddRange(rec.additionalFlags);
                                blockManifests.Add(blankRecord);
                            }
                        }
                    }
                }

                foreach (BlockManifest record in blockManifests)
                {
                    // FilePublished is raised for each remaining block before the manifest is
                    // written; a block without a node reports the terminal node.
                    FireFilePublished(record.fileName, record.path, record.node ?? terminalNode);
                }
                Manifest terminalManifest = new Manifest();
                terminalManifest.Blocks.AddRange(blockManifests);
                // An empty block list gets one Unknown block, so the manifest always holds at
                // least one block.
                if (terminalManifest.Blocks.Count == 0)
                {
                    BlockManifest record = new BlockManifest
                    {
                        type = (int)BlockManifest.BlockType.Unknown
                    };
                    terminalManifest.Blocks.Add(record);
                }
                // The manifest is written into generator.FolderName, which is still the temporary
                // folder. Both the copy branch and the FTP branch read the .mnf file from there.
                terminalManifest.Generate(generator.FolderName, generator.TerminalName, generator.RecordSize);
                if (!ConfigPublishFolderFTPFlag)
                {
                    foreach (BlockManifest record in terminalManifest.Blocks)
                    {
                        if (!string.IsNullOrEmpty(record.fileName))
                        {
                            // Each file is retried for up to 60 seconds while it cannot be opened
                            // for reading or copied, since the generator or another process may
                            // still hold it; after that the file is skipped without error.
                            DateTime until = DateTime.Now + TimeSpan.FromSeconds(60.0);
                            for (bool copy = false; (!copy) && (DateTime.Now < until); )
                            {
                                try
                                {
                                    using (new FileStream(record.fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                                    {
                                        // The directory part of record.path is recreated under the
                                        // original output folder. For example, path "cfg\a.bin"
                                        // copies the file to oldFolder + "cfg\a.bin", while a path
                                        // without a directory copies straight into oldFolder.
                                        string path = Path.GetDirectoryName(record.path);
                                        string destFile;
                                        if (!string.IsNullOrEmpty(path))
                                        {
                                            Directory.CreateDirectory(oldFolder + path);
                                            destFile = string.Format("{0}{1}\\{2}", oldFolder, path, Path.GetFileName(record.fileName));
                                        }
                                        else
                                        {
                                            destFile = oldFolder + Path.GetFileName(record.fileName);
                                        }
                                        File.Copy(record.fileName, destFile, true);
                                        copy = true;
                                    }
                                }
                                catch
                                {
                                    Thread.Sleep(10);
                                }
                            }
                        }
                    }

                    // The manifest file is copied after all block files.
                    string fileMnfName = Util.EscapeFileName(terminalName) + ".mnf";
                    File.Copy(FolderName + fileMnfName, oldFolder + fileMnfName, true);
                    Util.ClearDirectory(oldFolder + Util.EscapeFileName(TerminalName), false);
                }
                else
                {
                    // The upload runs on a worker thread so that the progress indicator can be
                    // stepped every 50 ms. The lambda captures result and sets it to false when
                    // the upload throws.
                    Thread waitThread = null;
                    try
                    {
                        waitThread = new Thread(() =>
                        {
                            try
                            {
                                PutOnFTP(terminalManifest);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex);
                                result = false;
                            }
                        });
                        waitThread.Start();
                        if (Progress != null)
                        {
                            while (waitThread.IsAlive)
                            {
                                Progress.Progress_Step();
                                Thread.Sleep(50);
                            }
                        }
                    }
                    finally
                    {
                        // Join is needed even without Progress, because the outer finally resets
                        // FolderName, which PutOnFTP still reads, and result must not be returned
                        // before the worker ends.
                        if (waitThread != null)
                        {
                            waitThread.Join();
                        }
                    }
                }
            }
            finally
            {
                // Errors while deleting the temporary folder are swallowed, so they cannot replace
                // the return value or an exception already leaving the try block.
                FolderName = oldFolder;
                try
                {
                    if (!string.IsNullOrEmpty(tempFolderName))
                        Directory.Delete(tempFolderName, true);
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the generator from the terminal's own schema attributes and delegates to it.
        /// Returns false without touching any generator when the node has no schema element.
        /// </summary>
        public bool ProcessTerminalResponse(XmlNodeCM terminalNode, string fileName)
        {
            System.Xml.Schema.XmlSchemaElement terminalElement = document.GetSchemaElement(terminalNode);
            if (terminalElement != null)
            {
                PublisherName = document.GetSchemaAttributeInternal(terminalElement, "Lanlara:Publisher", null);
                PublisherParams = document.GetSchemaAttributeInternal(terminalElement, "Lanlara:PublisherParams", null);
                generator.PublishedFiles = PublishedFiles;
                generator.PublishedFolders = PublishedFolders;
                return generator.ProcessTerminalResponse(terminalNode, fileName);
            }
            return false;
        }

        /// <summary>
        /// Returns null when a FilePublishing subscriber cancels; otherwise returns the name as the
        /// subscribers left it, which is unchanged if there are none.
        /// </summary>
        private string MakeNewFileName(string fileName, XmlNodeCM node)
        {
            string shortFileName = fileName;
            if (!FireFilePublishing(ref shortFileName, node))
            {
                return null;
            }
            return shortFileName;
        }

        /// <summary>
        /// Walks the node and all its descendants depth-first. Each node marked AddToManifest adds
        /// its name paired with its PublishEnumValue attribute or, without that attribute, its
        /// inner text.
        /// </summary>
        private static List<Pair<string, string>> FindAddToManifest(XmlNodeCM node)
        {
            List<Pair<string, string>> result = new List<Pair<string, string>>();
            if (XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:AddToManifest", false))
            {
                string value = XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:PublishEnumValue", null) ?? node.InnerText;
                result.Add(new Pair<string, string>(node.Name, value));
            }
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    result.AddRange(FindAddToManifest(childNode));
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same walk as FindAddToManifest, adding the node name paired with "true" for
        /// each node marked ReturnValueAfterLoading.
        /// </summary>
        private static List<Pair<string, string>> FindReturnValueAfterLoading(XmlNodeCM node)
        {
            List<Pair<string, string>> result = new List<Pair<string, string>>();
            if (XmlWithSchemaDocument.GetXmlAttribute(node, "Lanlara:ReturnValueAfterLoading", false))
            {
                result.Add(new Pair<string, string>(node.Name, "true"));
            }
            if (node.HasChildNodes)
            {
                foreach (XmlNodeCM childNode in node.ChildNodes)
                {
                    result.AddRange(FindReturnValueAfterLoading(childNode));
                }
            }
            return result;
        }

        /// <summary>
        /// Reads files from FolderName, which during Publish still points at the temporary folder.
        /// Address and login must be non-empty, but the password is not checked. Blocks are
        /// uploaded in manifest order and the .mnf file last; a failed upload is reported with the
        /// file name and the FTP status code.
        /// </summary>
        private void PutOnFTP(Manifest manifest)
        {
            if (String.IsNullOrEmpty(ConfigPublishFolderFTPAddressPort))
                MessagesGUI.ThrowMessage("FTPConnectionStringError_PubPlugin");
            if (String.IsNullOrEmpty(ConfigPublishFolderFTPLogin))
                MessagesGUI.ThrowMessage("FTPLoginError_PubPlugin");

            FTPWrapper ftpWrapper = new FTPWrapper(ConfigPublishFolderFTPAddressPort, ConfigPublishFolderFTPLogin, ConfigPublishFolderFTPPassword);
            System.Net.FtpStatusCode code;
            foreach (BlockManifest record in manifest.Blocks)
            {
                // With separate folders, each file goes into a remote directory named after the
                // terminal, joined with a backslash. RemoveDirectory and CreateDirectory are
                // called for that directory before each upload.
                if (SeparatePublishFolderForTerminal)
                {
                    ftpWrapper.RemoveDirectory(TerminalName);
                    ftpWrapper.CreateDirectory(TerminalName);
                    string remotePath = TerminalName + '\\' + Path.GetFileName(record.fileName);
                    if (!ftpWrapper.UploadFile(record.fileName, remotePath, out code, true))
                        MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin", Path.GetFileName(record.fileName), code);
                }
                else
                {
                    if (!ftpWrapper.UploadFile(record.fileName, out code))
                        MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin", Path.GetFileName(record.fileName), code);
                }
            }
            string fileMnfName = Util.EscapeFileName(terminalName) + ".mnf";
            if (SeparatePublishFolderForTerminal)
            {
                ftpWrapper.RemoveDirectory(TerminalName);
                ftpWrapper.CreateDirectory(TerminalName);
                string remotePath = TerminalName + '\\' + fileMnfName;
                if (!ftpWrapper.UploadFile(FolderName + fileMnfName, remotePath, out code, true))
                    MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin", Path.GetFileName(fileMnfName), code);
            }
            else
            {
                if (!ftpWrapper.UploadFile(FolderName + fileMnfName, out code))
                    MessagesGUI.ThrowMessage("FTPUploadFileError_PubPlugin", fileMnfName, code);
            }
        }

        /// <summary>
        /// Forwards the tag event to this publisher's subscribers, if any.
        /// </summary>
        private void fileGenerator_BerTlvTagPublished(XmlNodeCM node, int id, object value) {
            if (BerTlvTagPublished != null) BerTlvTagPublished(node, id, value);
        }

        private void fileGenerator_BerTlvTagPublishing(xTag.PublishFileGenerator.BerTlvTagPublishingHandlerArgs args) {
            if (BerTlvTagPublishing != null) BerTlvTagPublishing(args);
        }

        /// <summary>
        /// Fires FilePublishing event
        /// </summary>
        /// <param name="fileName">changed (if necessary) as a result of event fireing</param>
        protected bool FireFilePublishing(ref string fileName, XmlNodeCM node)
        {
            // Without subscribers the name is kept and publishing proceeds. All subscribers share
            // one args object, so a later subscriber can override an earlier rename or Cancel.
            if (FilePublishing != null)
            {
                var args = new FilePublishingHandlerArgs(fileName, node);
                FilePublishing(args);
                if (args.Cancel) return false;
                fileName = args.FileName;
            }
            return true;
        }

        /// <summary>
        /// Publish calls this once per manifest block, passing the block's manifest path as
        /// fileNameShort.
        /// </summary>
        protected void FireFilePublished(string fileName, string fileNameShort, XmlNodeCM node)
        {
            if (FilePublished != null)
            {
                var args = new FilePublishedHandlerArgs(fileName, fileNameShort, node);
                FilePublished(args);
            }
        }
    }
}
