/*
 * Collects the extra files one terminal needs and hands the result to the base generator. Before
 * base generation it adds the license file, the parameter-signing public key and its signature to
 * PublishedFiles. It also sets the maximum part size of the installed software archive from that
 * archive's release.txt. When the output is split into parts, the download script is copied into
 * every part. Other helpers check a terminal's OS against an old manifest and tell from upload
 * results whether an OS archive was delivered. They also pick the best OS and system-component
 * installations from the configuration's installation presets and copy each chosen file into a
 * temporary folder as a block manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Schema;

using Lanlara.ConfigMaster.Automation;
using Lanlara.BelveLix.Checkers;
using Lanlara.BelveLix.Helpers;
using Lanlara.BelveLix.Models;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using UploadResults = Lanlara.PublishLibrary.Logger.UploadResults;
using Lanlara.Xml;

namespace Lanlara.BelveLix
{
    #region Publisher

    public partial class BRAVADORPublisher2 : TLVFileGenerator
    {
        /// <summary>
        /// Every addition to PublishedFiles happens before base.GenerateFiles, so the base run sees
        /// them. If the terminal node is not found in Document, nothing is added and only the base
        /// result is returned.
        /// </summary>
        public override BlockManifest[] GenerateFiles()
        {
            XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(Document, TerminalName);
            if (terminalNode != null)
            {
                PluginParametersInfo pluginParamsInfo = new PluginParametersInfo();
                // The plugin parameters read from the terminal's schema element give the relative
                // paths used below: the license, product, signing key and installed-software
                // nodes.
                BRAVADORHelpers.ParsePluginParameters(Document.GetSchemaElement(terminalNode), pluginParamsInfo);
                // Лицензия
                XmlNodeCM licenseNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParamsInfo.pathToLicenseFiles);
                XmlNodeCM productID = XmlWithSchemaDocument.GetNode(terminalNode, pluginParamsInfo.pathToProduct);
                XmlNodeCM serialNumberNode = XmlWithSchemaDocument.GetNode(terminalNode, "SerialNo");
                // All three nodes must exist. If any is missing, the license step is skipped
                // entirely and SetLicensedInLog is not called either way.
                if (licenseNode != null && productID != null && serialNumberNode != null)
                {
                    XmlSchemaElement schemaLicenseNode = Document.GetSchemaElement(licenseNode);
                    string pathToLicenseFile = null;
                    // The license file is named after the serial number. A serial of 12345 is
                    // looked for as a file whose name ends in 12345.tlv.
                    string licenseFile = serialNumberNode.InnerText;
                    // Both license lookups sit inside this check. With any other storage type
                    // pathToLicenseFile stays null, and the terminal is logged as not licensed.
                    if (Settings.Storage == Settings.StorageType.Database)
                    {
                        var storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk");
                        if (!storeFilesOnDisk)
                        {
                            var licenseFileNameEnd = licenseFile + ".tlv";
                            // The database lookup gets a name pattern for the licenses group and
                            // the serial-based ending, so several products' licenses can come
                            // back. The loop below narrows them to this product.
                            string folder = String.Format("%{0}|", "licenses");
                            var filesInfo = Document.DBConnection.GetFilesNamesStartedEndedWith(folder, licenseFileNameEnd);

                            if (filesInfo != null)
                            {
                                for (int i = 0; i < filesInfo.Length; ++i)
                                {
                                    string fileName = null;
                                    string fileGroup = null;
                                    DB.DatabaseUtil.SplitFileName(filesInfo[i].fileName, out fileName, out fileGroup);
                                    var curLicenseFile = Path.GetFileNameWithoutExtension(fileName);
                                    // Surrounding percent signs are trimmed before splitting on
                                    // the pipe. A group of %licenses|P1% becomes licenses|P1 and
                                    // then the pieces licenses and P1, which must match the
                                    // literal licenses and the product node text exactly
                                    // (case-sensitive). The file name is compared to the serial
                                    // ignoring case.
                                    fileGroup = (fileGroup != null) ? fileGroup.Trim('%') : null;
                                    var groups = (fileGroup != null) ? fileGroup.Split('|') : null;
                                    // Почему-то в имени группы попадается еще и файл
                                    if (groups != null && groups.Length > 1 && groups[0].Equals("licenses") && groups[1].Equals(productID.InnerText) &&
                                        String.Compare(curLicenseFile, licenseFile, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        // The first matching entry wins. The node text is
                                        // rewritten to the full stored name, so the PublishInfo
                                        // below refers to the stored file.
                                        pathToLicenseFile = filesInfo[i].fileName;
                                        licenseNode.InnerText = filesInfo[i].fileName;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // In disk mode the path is built straight from LicenseFolder plus the
                            // serial, and the node text is left as it was.
                            string licenseFilePath = BelveLixPluginSettings.LicenseFolder + "\\" + licenseFile + ".tlv";
                            if (File.Exists(licenseFilePath))
                            {
                                pathToLicenseFile = licenseFilePath;
                            }
                        }
                    }

                    if (pathToLicenseFile != null)
                    {
                        // ForcedFileName makes the terminal receive the license under the name
                        // from GenerateLicenseFileName, whatever the stored name is. Compress and
                        // VerifyChecksum come from the license node's schema attributes, with
                        // defaults of null and false.
                        var info = new PublishInfo()
                        {
                            Node = licenseNode,
                            NodeSchema = schemaLicenseNode,
                            Compress = Document.GetSchemaAttributeInternal(schemaLicenseNode, "Lanlara:Compress", null),
                            VerifyChecksum = Document.GetSchemaAttributeInternal(schemaLicenseNode, "Lanlara:VerifyChecksum", false),
                            ForcedFileName = GenerateLicenseFileName(licenseFile, Document)
                        };
                        // PublishedFiles is keyed by source path. The indexer replaces an entry
                        // already present for the same path instead of throwing.
                        PublishedFiles[pathToLicenseFile] = info;
                        // Отправляем в лог информацию о наличии лицензии
                        SetLicensedInLog(Document, terminalNode, true);
                    }
                    else
                    {
                        // Отправляем в лог информацию о наличии лицензии
                        SetLicensedInLog(Document, terminalNode, false);
                    }
                }   // if (licenseNode != null && productID != null && serialNumberNode != null)
                // Проверка ключей
                XmlNodeCM signPublicKeyNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParamsInfo.pathToSignPublicKeyName);
                if (signPublicKeyNode != null)
                {
                    XmlSchemaElement schemaSignPublicKeyNode = Document.GetSchemaElement(signPublicKeyNode);

                    bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk");
                    // This default key name is used as-is for database storage. In disk mode it is
                    // replaced below with a path under SignKeysFolder.
                    string publicKeyFile = "CMSignPublicKey";
                    // Может отличаться, если на следующей веутви сервера будет переопределен ключ
                    string previousPublicKeyFile = signPublicKeyNode.InnerText;
                    // Проверка наличия ключей
                    bool hasKeys = false;
                    // The database is checked only when a connection is open and the disk flag is
                    // off, and both the public and the private key must exist there. With no open
                    // connection and the disk flag off, neither branch runs and hasKeys stays
                    // false.
                    if (Document.DBConnection != null && Document.DBConnection.IsOpened && !storeFilesOnDisk)
                    {
                        if (Document.DBConnection.CheckFileExists("CMSignPublicKey") &&
                            Document.DBConnection.CheckFileExists("CMSignPrivateKey"))
                        {
                            hasKeys = true;
                        }
                    }
                    else if (storeFilesOnDisk)
                    {
                        string privateKeyFile = BelveLixPluginSettings.SignKeysFolder + "\\CMSignPrivateKey";
                        string publicCommonKeyFile = BelveLixPluginSettings.SignKeysFolder + "\\CMSignPublicKey";
                        if (File.Exists(privateKeyFile) && File.Exists(publicCommonKeyFile))
                        {
                            hasKeys = true;
                        }
                        // Путь до публичного ключа, если его нужно сохранить в конфиге терминала
                        publicKeyFile = !string.IsNullOrEmpty(BelveLixPluginSettings.SignKeysFolder) ? BelveLixPluginSettings.SignKeysFolder + "\\CMSignPublicKey" : "CMSignPublicKey";
                    }

                    // Keys are published only if both keys exist and UseParametersSigning is on.
                    // Otherwise the else branch removes any key entry.
                    if (hasKeys && Lanlara.PublishLibrary.PublishPluginSettings.UseParametersSigning)
                    {
                        // The node text is set before the comparison below, so
                        // previousPublicKeyFile is compared with the new name.
                        signPublicKeyNode.InnerText = publicKeyFile;
                        // Публичный ключ включаем всегда
                        var info = new PublishInfo()
                        {
                            Node = signPublicKeyNode,
                            NodeSchema = schemaSignPublicKeyNode,
                            Compress = Document.GetSchemaAttributeInternal(schemaSignPublicKeyNode, "Lanlara:Compress", null),
                            VerifyChecksum = Document.GetSchemaAttributeInternal(schemaSignPublicKeyNode, "Lanlara:VerifyChecksum", false)
                        };

                        // Если в конфиге указан публичный ключ и его необходимо заменить на общий, то удаляем предыдущий
                        if (storeFilesOnDisk && previousPublicKeyFile != signPublicKeyNode.InnerText)
                        {
                            // Only in disk mode, where the name can change to a folder path, is
                            // the old entry dropped, so the old key is not sent alongside the new
                            // one.
                            PublishedFiles.Remove(previousPublicKeyFile);
                        }

                        PublishedFiles[publicKeyFile] = info;

                        // Проверка наличия сигнатуры для публичного ключа (ключ из сервера) - чтобы не слали без подписи
                        bool hasSignForPublicKey = false;
                        // The signature sits next to the key with .sig appended, for example
                        // CMSignPublicKey.sig in the database or
                        // SignKeysFolder\CMSignPublicKey.sig on disk. It is looked up in the same
                        // store as the keys.
                        string signFilePath = publicKeyFile + ".sig";
                        if (Document.DBConnection != null && Document.DBConnection.IsOpened && !storeFilesOnDisk)
                        {
                            if (Document.DBConnection.CheckFileExists(signFilePath))
                            {
                                hasSignForPublicKey = true;
                            }
                        }
                        else if (storeFilesOnDisk)
                        {
                            if (File.Exists(signFilePath))
                            {
                                hasSignForPublicKey = true;
                            }
                        }

                        if (hasSignForPublicKey)
                        {
                            // The signature is published as a second entry bound to the same key
                            // node and schema settings, keyed by its own path.
                            info = new PublishInfo()
                            {
                                Node = signPublicKeyNode,
                                NodeSchema = schemaSignPublicKeyNode,
                                Compress = Document.GetSchemaAttributeInternal(schemaSignPublicKeyNode, "Lanlara:Compress", null),
                                VerifyChecksum = Document.GetSchemaAttributeInternal(schemaSignPublicKeyNode, "Lanlara:VerifyChecksum", false)
                            };
                            PublishedFiles[signFilePath] = info;
                        }
                        else
                        {
                            // A missing signature only logs a warning. The public key added above
                            // stays in PublishedFiles.
                            Log.Write(Messages.Get("SignForPublicKeyNotFound_BelveLix"), Log.LogLevel.Warning);
                        }
                    }
                    else
                    {
                        // At most one entry is removed: if the current key name is present, the
                        // previous name is not checked.
                        if (PublishedFiles.ContainsKey(publicKeyFile))
                        {
                            PublishedFiles.Remove(publicKeyFile);
                        }
                        else if (PublishedFiles.ContainsKey(previousPublicKeyFile))
                        {
                            PublishedFiles.Remove(previousPublicKeyFile);
                        }
                    }
                }

                // Считываем файл release.txt из архива 
                XmlNodeCM zipFileBRAVADORNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParamsInfo.pathToInstalledSoftName);
                {
                    if (zipFileBRAVADORNode != null)
                    {
                        // release.txt is extracted into a per-terminal temporary folder under Soft
                        // and parsed there. The folder and its contents are then deleted
                        // recursively, so only the parsed values in releaseTxtInfo remain.
                        string folderName = Util.GetTempFolder(String.Format("Soft\\{0}", TerminalName), false);
                        ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();
                        releaseTxtInfo.ParseReleaseTxt(zipFileBRAVADORNode, Document, zipFileBRAVADORNode.InnerText, folderName);
                        Directory.Delete(folderName, true);

                        XmlSchemaElement schemaSoftFileNode = Document.GetSchemaElement(zipFileBRAVADORNode);
                        bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk");

                        string pathToSoftFile;
                        // The key must be spelled the same way as the archive's entry in
                        // PublishedFiles, or no part size is applied. For database storage the
                        // name is combined with the file group taken from the node's EditorParams
                        // schema attribute. Otherwise it is the raw node text.
                        if (Settings.Storage == Settings.StorageType.Database && !storeFilesOnDisk)
                        {
                            string editorParams = XmlWithSchemaDocument.GetSchemaAttribute(schemaSoftFileNode, "Lanlara:EditorParams", null);
                            string fileGroup = null, fileName = null;
                            if (editorParams != null)
                            {
                                // Only the group is used from the split. With no EditorParams the
                                // group stays null and is passed as null to MakeFileNameWithGroup.
                                DB.DatabaseUtil.SplitFileName(editorParams, out fileName, out fileGroup);
                            }
                            pathToSoftFile = DB.DatabaseUtil.MakeFileNameWithGroup(zipFileBRAVADORNode.InnerText, fileGroup);
                        }
                        else
                        {
                            pathToSoftFile = zipFileBRAVADORNode.InnerText;
                        }

                        // A part size is applied only when release.txt gives one and the archive
                        // already has an entry. An empty or missing value leaves the entry
                        // unchanged.
                        if (!String.IsNullOrEmpty(releaseTxtInfo.maxPartSize) && PublishedFiles.ContainsKey(pathToSoftFile))
                        {
                            var info = PublishedFiles[pathToSoftFile];
                            // Convert.ToInt32 throws on non-numeric text, and nothing in this
                            // method catches it.
                            info.MaxPartSize = Convert.ToInt32(releaseTxtInfo.maxPartSize);
                        }
                    }
                }
            }

            return base.GenerateFiles();
        }

        /// <summary>
        /// The base split is kept, and the first DldScript.txt entry found (case-insensitive) is
        /// copied into every part that lacks it. For parts [A, DldScript.txt], [B] and [C], the
        /// result is [A, DldScript.txt], [B, DldScript.txt] and [C, DldScript.txt].
        /// </summary>
        public override List<List<Pair<string, long>>> GetPartsForSplit(string fileName, int maxPartSize)
        {
            List<List<Pair<string, long>>> parts = base.GetPartsForSplit(fileName, maxPartSize);
            Pair<string, long> scriptFile = default(Pair<string, long>);
            bool scriptFound = false;
            foreach (List<Pair<string, long>> part in parts)
            {
                foreach (Pair<string, long> file in part)
                {
                    if (file.First.Equals("DldScript.txt", StringComparison.InvariantCultureIgnoreCase))
                    {
                        scriptFile = file;
                        scriptFound = true;
                        // Only the first occurrence is used. This break and the one below leave
                        // both loops once it is found.
                        break;
                    }
                }
                if (scriptFound)
                {
                    break;
                }
            }

            if (scriptFound)
            {
                foreach (List<Pair<string, long>> part in parts)
                {
                    // Contains relies on Pair's equality. A part already holding the same script
                    // entry gets no duplicate.
                    if (!part.Contains(scriptFile))
                    {
                        part.Add(new Pair<string, long>(scriptFile.First, scriptFile.Second));
                    }
                }
            }

            return parts;
        }

        /// <summary>
        /// Returns true only when the OS archive node exists, its block is in the old manifest, the
        /// terminal model is non-empty, and SoftChecker reports Success. osBlockManifest keeps the
        /// found block even if the check fails. Any exception is logged and gives false, with
        /// reasonFail holding whatever was set before it.
        /// </summary>
        bool CheckOSForTerminal(TerminalInfo terminalInfo, Manifest oldManifest, XmlNodeCM terminalNode, out BlockManifest osBlockManifest, out string reasonFail)
        {
            bool result = false;
            osBlockManifest = null;
            reasonFail = "";
            try
            {
                PluginParametersInfo pluginParamsInfo = new PluginParametersInfo();
                BRAVADORHelpers.ParsePluginParameters(Document.GetSchemaElement(terminalNode), pluginParamsInfo);

                // Считываем файл release.txt из архива 
                string forbiddenSoftVersions = FindForbiddenSoftVersions();

                XmlNodeCM zipFileBRAVADORNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParamsInfo.pathToInstalledOSName);
                if (zipFileBRAVADORNode != null)
                {
                    string publishFileName = Path.GetFileName(zipFileBRAVADORNode.InnerText);
                    // The file name goes through the same renaming hook used for publishing, so it
                    // can match a block path recorded in the old manifest.
                    publishFileName = OnNewFileNameForBlock(publishFileName, zipFileBRAVADORNode, Document.GetSchemaElement(zipFileBRAVADORNode), Document.Schema, NewFileNameForBlock);
                    osBlockManifest = oldManifest.FindBlockByPath(publishFileName);
                    if (osBlockManifest != null && !string.IsNullOrEmpty(terminalInfo.terminalModel))
                    {
                        // The OS archive's release.txt is parsed from a temporary folder under
                        // OSes, which is deleted as soon as parsing ends.
                        string folderName = Util.GetTempFolder("OSes\\" + TerminalName, false);
                        ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();
                        releaseTxtInfo.ParseReleaseTxt(zipFileBRAVADORNode, Document, zipFileBRAVADORNode.InnerText, folderName);
                        Directory.Delete(folderName, true);
                        result = (SoftChecker.CheckOSForTerminalHelper(releaseTxtInfo, terminalInfo, true, forbiddenSoftVersions, out reasonFail) == SoftChecker.CheckSoftOSResult.Success);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return result;
        }

        /// <summary>
        /// Decides from upload results whether the OS reached the terminal. An entry counts only if
        /// its Result equals the localized Successful message, so a result text in another form
        /// does not count. Empty results return false at once, and exceptions are logged and give
        /// false.
        /// </summary>
        static bool IsOSFilesLoaded(DocumentProxy doc, string terminalId, string pathToInstalledOSName, UploadResults results)
        {
            if (results.Count == 0)
            {
                return false;
            }

            bool result = false;
            try
            {
                // Грузить ОС будем только если они успешно были загружены на терминал
                XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
                if (terminalNode != null)
                {
                    XmlNodeCM zipFileBRAVADORNode =
                        XmlWithSchemaDocument.GetNode(terminalNode, pathToInstalledOSName);
                    if (zipFileBRAVADORNode != null)
                    {
                        string publishFileName = Path.GetFileName(zipFileBRAVADORNode.InnerText);
                        // No NewFileNameForBlock handler can be passed from this static method, so
                        // null is given to the renaming hook.
                        publishFileName =
                            TLVFileGenerator.OnNewFileNameForBlock(publishFileName, zipFileBRAVADORNode,
                                doc.GetSchemaElement(zipFileBRAVADORNode), doc.Schema, null);

                        foreach (var fileName in results.Keys)
                        {
                            string blockName = Path.GetFileName(fileName);
                            if (blockName != null && blockName.Equals(publishFileName, StringComparison.InvariantCultureIgnoreCase) &&
                                (results[fileName].Result == Messages.Get("Successful")))
                            {
                                result = true;
                                break;
                            }
                        }
                    }

                    // Либо был полный апгрейд (в этом случае смотрим был ли загружен архив с ОС)
                    string archiveOSFileName = string.Format("{0}{1}.zip", terminalId, "_ArchiveOS");
                    foreach (var fileName in results.Keys)
                    {
                        string blockName = Path.GetFileName(fileName);
                        if (blockName != null && blockName.Equals(archiveOSFileName, StringComparison.InvariantCultureIgnoreCase) &&
                            (results[fileName].Result == Messages.Get("Successful")))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return result;
        }

        /// <summary>
        /// Scans every Installation preset and keeps, per product name, the one that passes
        /// SoftChecker and wins the version comparison. It then builds blocks for the available
        /// products and works out the load order. releaseTxtInfoInstallations belongs to the caller
        /// and is added to, not cleared. reasonFail holds the text from the last check made.
        /// </summary>
        void SearchOSForTerminal(string folderName, Dictionary<string, BlockManifest> installationBlocks, out bool minVersionFailed, out List<string> loadOrder, Dictionary<string, ReleaseTxtInfo> releaseTxtInfoInstallations, TerminalInfo terminalInfo, out string reasonFail)
        {
            minVersionFailed = false;
            loadOrder = null;
            reasonFail = "";
            try
            {
                // Ищем наиболее подходящие ОС, если есть, иначе - ту ОС, которая есть на терминале
                List<XmlNodeCM> installationNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(Document.Xml, "UNIPOS.Common\\InstallationOSPreset\\Installation");
                string forbiddenSoftVersions = FindForbiddenSoftVersions();

                Dictionary<string, string> versionsDuplicatesData = new Dictionary<string, string>();
                Dictionary<string, XmlNodeCM> productInstallationNodes = new Dictionary<string, XmlNodeCM>();
                List<string> products = ProductNames.GetAvailableProducts();
                List<string> systemComponents = ProductNames.GetAvailableSystemComponents();

                // Нашли из конфига системные компоненты
                foreach (XmlNodeCM installationNode in installationNodes)
                {
                    XmlNodeCM deviceModelNode = XmlWithSchemaDocument.GetChildByName(installationNode, "DeviceModels");
                    XmlNodeCM productNode = XmlWithSchemaDocument.GetChildByName(installationNode, "Product");
                    XmlNodeCM versionNode = XmlWithSchemaDocument.GetChildByName(installationNode, "Version");
                    XmlNodeCM minVersionOSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionOS");
                    XmlNodeCM minVersionEOSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionEOS");
                    XmlNodeCM minVersionCTLSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionCTLS");
                    XmlNodeCM loadOrderNode = XmlWithSchemaDocument.GetChildByName(installationNode, "LoadOrder");
                    XmlNodeCM partitionNumberNode = XmlWithSchemaDocument.GetChildByName(installationNode, "PartitionNumber");
                    XmlNodeCM buildDateNode = XmlWithSchemaDocument.GetChildByName(installationNode, "BuildDate");
                    XmlNodeCM controllerBTNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ControllerBT");
                    if (productNode != null && deviceModelNode != null && versionNode != null)
                    {
                        // Semicolons in the model and minimum versions become underscores, and
                        // trailing underscores are trimmed from the model. DeviceModels of M1;M2;
                        // becomes M1_M2.
                        ReleaseTxtInfo releaseInfo = new ReleaseTxtInfo()
                        {
                            product = productNode.InnerText,
                            version = versionNode.InnerText,
                            deviceModel = deviceModelNode.InnerText.Replace(';', '_').TrimEnd('_'),
                            minVersionOS = minVersionOSNode != null ? minVersionOSNode.InnerText.Replace(';', '_') : null,
                            minVersionEOS = minVersionEOSNode != null ? minVersionEOSNode.InnerText.Replace(';', '_') : null,
                            minVersionCTLS = minVersionCTLSNode != null ? minVersionCTLSNode.InnerText.Replace(';', '_') : null,
                            loadOrder = loadOrderNode != null ? loadOrderNode.InnerText : null,
                            partitionNumber = partitionNumberNode != null ? partitionNumberNode.InnerText : null,
                            buildDate = buildDateNode != null ? buildDateNode.InnerText : null,
                            controllerBT = controllerBTNode != null ? controllerBTNode.InnerText : null
                        };

                        SoftChecker.CheckSoftOSResult resultCheckSoftOS = SoftChecker.CheckSoftOSResult.Failed;
                        string productName;
                        // The product text OS is matched ignoring case and always stored under the
                        // exact name OS. System components are stored under the spelling from the
                        // available-components list.
                        if (String.Equals(productNode.InnerText, "OS", StringComparison.InvariantCultureIgnoreCase))
                        {
                            productName = "OS";
                            // Пропускаем более подходящую ОСь
                            if ((versionsDuplicatesData.ContainsKey("OS") && string.IsNullOrEmpty(versionsDuplicatesData["OS"])) ||
                                (!versionsDuplicatesData.ContainsKey("OS") ||
                                 BRAVADORComparers.CompareVersions(versionsDuplicatesData["OS"],
                                     releaseInfo.version + (releaseInfo.buildDate ?? ""), false,
                                     "OS", false)))
                            {
                                resultCheckSoftOS = SoftChecker.CheckOSForTerminalHelper(releaseInfo, terminalInfo, true,
                                    forbiddenSoftVersions, out reasonFail);
                            }
                        }
                        else
                        {
                            productName = systemComponents.FirstOrDefault(c => String.Equals(c, productNode.InnerText, StringComparison.InvariantCultureIgnoreCase));
                            // A component is considered only if its name is in the
                            // system-components list and the terminal reports a version for it.
                            if (!string.IsNullOrEmpty(productName) && terminalInfo.terminalOSVersions[productName] != null)
                            {
                                if ((versionsDuplicatesData.ContainsKey(productName) && String.IsNullOrEmpty(versionsDuplicatesData[productName])) ||
                                    (!versionsDuplicatesData.ContainsKey(productName) ||
                                     BRAVADORComparers.CompareVersions(versionsDuplicatesData[productName], releaseInfo.version + (releaseInfo.buildDate ?? ""), false, productName, false)))
                                {
                                    // Components are checked against the model chosen by
                                    // GetModelForProduct for that product, not directly against
                                    // the terminal model.
                                    string modelForName = GetModelForProduct(terminalInfo, productName);
                                    resultCheckSoftOS = SoftChecker.CheckSystemComponentForTerminalHelper(releaseInfo, terminalInfo, modelForName, true, productName, out reasonFail);
                                }
                            }
                        }

                        // A later success for the same product overwrites the node, version string
                        // and release info. The version string recorded here is what the next
                        // candidate is compared against.
                        if (resultCheckSoftOS == SoftChecker.CheckSoftOSResult.Success && !String.IsNullOrEmpty(productName))
                        {
                            productInstallationNodes[productName] = installationNode;
                            versionsDuplicatesData[productName] = releaseInfo.version + (releaseInfo.buildDate ?? "");
                            releaseTxtInfoInstallations[productName] = releaseInfo;
                        }
                        else if (resultCheckSoftOS == SoftChecker.CheckSoftOSResult.FailedMinVersion)
                        {
                            // A minimum-version failure does not stop the scan. It only sets the
                            // flag and logs a warning with the candidate's details.
                            minVersionFailed = true;
                            Log.Write(String.Format(Messages.Get("MinVersionCheckFailed_BRAVADOR"), releaseInfo.product ?? "", releaseInfo.version ?? "", releaseInfo.buildDate ?? "",
                                releaseInfo.deviceModel ?? "", releaseInfo.minVersionOS ?? "", releaseInfo.minVersionEOS ?? "", releaseInfo.minVersionCTLS ?? ""), Log.LogLevel.Warning);
                        }
                        else if (resultCheckSoftOS == SoftChecker.CheckSoftOSResult.FailedForbiddenSoftForUpdateOS)
                        {
                            // A forbidden-version result ends the search at once. loadOrder stays
                            // null and no blocks are added, even for products already accepted.
                            FirePrintMessage(reasonFail);
                            return;
                        }
                    }
                }

                // Теперь то что нашли - считаем в базовым
                foreach (string productName in products)
                {
                    // Only names in the available-products list get a block. An accepted entry
                    // under another name stays in releaseTxtInfoInstallations but gets no block.
                    if (productInstallationNodes.ContainsKey(productName) && productInstallationNodes[productName] != null)
                    {
                        XmlNodeCM releaseNode = XmlWithSchemaDocument.GetChildByName(productInstallationNodes[productName], "FileName");
                        // The FileName child is copied into folderName as an OS block (isSoft
                        // false), so no part extraction happens. A missing child stores a null
                        // block.
                        installationBlocks[productName] = GetBlockForInstallation(releaseNode, folderName, false, null);
                    }
                }

                StringBuilder loadOrderBuilder = new StringBuilder();
                // The load order is built from every accepted release info. The builder receives a
                // readable form whose trailing underscore is trimmed for the log line.
                loadOrder = BRAVADORHelpers.GetLoadOrder(releaseTxtInfoInstallations, loadOrderBuilder);
                if (releaseTxtInfoInstallations.Count > 0)
                {
                    Log.Write(String.Format(Messages.Get("OrderOSProductsLoading_BelveLix"), loadOrderBuilder.ToString().TrimEnd('_')), Log.LogLevel.Info);
                }
                foreach (KeyValuePair<string, ReleaseTxtInfo> kv in releaseTxtInfoInstallations)
                {
                    SearchOSForTerminalLoggingHelper(kv.Value);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The out values and installationBlocks keep whatever
                // was set before the failure.
                Log.Write(ex);
            }
        }

        /// <summary>
        /// A null entry is ignored. Otherwise the same text goes to the log and to the
        /// print-message event.
        /// </summary>
        private void SearchOSForTerminalLoggingHelper(ReleaseTxtInfo releaseTxtInfoInstallation)
        {
            if (releaseTxtInfoInstallation != null)
            {
                string foundLog = string.Format(Messages.Get("FoundInstallationOS_BRAVADOR"), TerminalName,
                    releaseTxtInfoInstallation.product ?? "", releaseTxtInfoInstallation.version ?? "",
                    releaseTxtInfoInstallation.buildDate ?? "", releaseTxtInfoInstallation.deviceModel ?? "",
                    releaseTxtInfoInstallation.partitionNumber ?? "", releaseTxtInfoInstallation.controllerBT ?? "");
                Log.Write(foundLog, Log.LogLevel.Info);
                FirePrintMessage(foundLog);
            }
        }

        /// <summary>
        /// Copies the node's file into folderName and describes it as a block. It returns null when
        /// the node is null, the content or source file is missing, or part extraction returns
        /// null. folderName is joined by plain concatenation, so it must end with a separator:
        /// C:\tmp\ plus os.zip gives C:\tmp\os.zip.
        /// </summary>
        private BlockManifest GetBlockForInstallation(XmlNodeCM installationNode, string folderName, bool isSoft, Manifest response)
        {
            BlockManifest blockManifest = null;
            try
            {
                if (installationNode != null)
                {
                    XmlSchemaElement schemaSoftFileNode = Document.GetSchemaElement(installationNode);
                    string fileName = Path.GetFileName(installationNode.InnerText);
                    // The published name goes through the renaming hook before the destination
                    // path is formed, so the block path matches what the manifest expects.
                    fileName = OnNewFileNameForBlock(fileName, installationNode, schemaSoftFileNode, Document.Schema, NewFileNameForBlock);
                    string destFileName = folderName + Path.GetFileName(fileName);
                    bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "StoreFilesOnDisk");
                    // This branch depends only on the disk flag, not on Settings.Storage, and
                    // always reads from Document.DBConnection.
                    if (!storeFilesOnDisk)
                    {
                        string editorParams = XmlWithSchemaDocument.GetSchemaAttribute(schemaSoftFileNode, "Lanlara:EditorParams", null);
                        string fileGroup = null, fileNameForUpdate = null;
                        if (editorParams != null)
                        {
                            DB.DatabaseUtil.SplitFileName(editorParams, out fileNameForUpdate, out fileGroup);
                        }
                        // The stored name is the node text qualified by the file group from the
                        // EditorParams schema attribute. A missing attribute means a null group.
                        string fullSoftFileName = DB.DatabaseUtil.MakeFileNameWithGroup(installationNode.InnerText, fileGroup);
                        byte[] content = Document.DBConnection.LoadFile(fullSoftFileName);
                        if (content != null)
                        {
                            // Any earlier copy at the destination is removed first, and
                            // FileMode.Create writes the loaded bytes from scratch.
                            if (File.Exists(destFileName))
                            {
                                File.Delete(destFileName);
                            }
                            using (BinaryWriter sw = new BinaryWriter(File.Open(destFileName, FileMode.Create)))
                            {
                                sw.Write(content);
                            }
                            bool reconnectAfterRestart = true;
                            // Only software blocks are checked for several parts.
                            // ExtractPartFromSoftArchive picks the part using response, can
                            // replace destFileName, and reports through reconnectAfterRestart.
                            if (isSoft && IsSoftFileContainsMultipleParts(destFileName))
                            {
                                destFileName =
                                    ExtractPartFromSoftArchive(destFileName, response, out reconnectAfterRestart, folderName);
                            }
                            if (destFileName != null)
                            {
                                // When the schema names an attribute to add to the manifest, it is
                                // converted to the node's UI name before being attached by
                                // AddAdditionalAttributesForPublishFile.
                                string attributeName = Document.GetSchemaAttributeInternal(schemaSoftFileNode, "Lanlara:PublishFileAddAttributeToManifest", null);
                                if (!string.IsNullOrEmpty(attributeName))
                                {
                                    attributeName = XmlWithSchemaDocument.GetNodeUINameByAttributeName2(installationNode,
                                        schemaSoftFileNode, false, attributeName, false);
                                }

                                // Size and checksum are read from the copied file, not the source.
                                // The size is cast to int, and the version is that of the entry
                                // assembly.
                                blockManifest = new BlockManifest()
                                {
                                    fileName = destFileName,
                                    path = Path.GetFileName(destFileName),
                                    type = isSoft ? Manifest.INSTALLATION_FILE : (int)BlockManifest.BlockType.OSAutoFile,
                                    size = (int)new FileInfo(destFileName).Length,
                                    checksum = CalculateChecksumForFile(destFileName),
                                    configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(),
                                };
                                AddAdditionalAttributesForPublishFile(attributeName, blockManifest);
                                // The flag is added only when extraction reported false. Blocks
                                // that were not extracted keep the default of true and get no
                                // flag.
                                if (!reconnectAfterRestart)
                                {
                                    blockManifest.additionalFlags.Add(new Pair<string, string>("ReconnectAfterRestart", "1"));
                                }
                                // Server-side runs also record the entry assembly version as
                                // DSVersion.
                                if (FromServer)
                                {
                                    blockManifest.additionalFlags.Add(new Pair<string, string>("DSVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()));
                                }
                            }
                        }
                    }
                    else
                    {
                        // In disk mode the node text is used as the full source path. A missing
                        // source yields a null block, and an existing destination is overwritten
                        // by the copy.
                        if (File.Exists(installationNode.InnerText))
                        {
                            bool reconnectAfterRestart = true;
                            File.Copy(installationNode.InnerText, destFileName, true);
                            // The disk branch repeats the extraction and manifest steps of the
                            // database branch, so a change to one usually needs the same change in
                            // the other.
                            if (isSoft && IsSoftFileContainsMultipleParts(destFileName))
                            {
                                destFileName =
                                    ExtractPartFromSoftArchive(destFileName, response, out reconnectAfterRestart, folderName);
                            }
                            if (destFileName != null)
                            {
                                string attributeName = Document.GetSchemaAttributeInternal(schemaSoftFileNode, "Lanlara:PublishFileAddAttributeToManifest", null);
                                if (!string.IsNullOrEmpty(attributeName))
                                {
                                    attributeName = XmlWithSchemaDocument.GetNodeUINameByAttributeName2(installationNode,
                                        schemaSoftFileNode, false, attributeName, false);
                                }
                                blockManifest = new BlockManifest()
                                {
                                    fileName = destFileName,
                                    path = Path.GetFileName(destFileName),
                                    type = isSoft ? Manifest.INSTALLATION_FILE : (int)BlockManifest.BlockType.OSAutoFile,
                                    size = (int)new FileInfo(destFileName).Length,
                                    checksum = CalculateChecksumForFile(destFileName),
                                    configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()
                                };
                                AddAdditionalAttributesForPublishFile(attributeName, blockManifest);
                                if (!reconnectAfterRestart)
                                {
                                    blockManifest.additionalFlags.Add(new Pair<string, string>("ReconnectAfterRestart", "1"));
                                }

                                if (FromServer)
                                {
                                    blockManifest.additionalFlags.Add(new Pair<string, string>("DSVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown. The caller gets null, or the block as it
                // stood if the failure came after it was created.
                Log.Write(ex);
            }
            return blockManifest;
        }
    }
    #endregion

}
