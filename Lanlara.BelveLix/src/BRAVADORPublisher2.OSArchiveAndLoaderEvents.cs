/*
 * Prepares operating-system and system-component packages for a terminal's publication, and reacts
 * to loader events raised while terminals connect and load. MakeArchiveForOSLoading works in one
 * of two ways. It either validates an OS file already named in the terminal's configuration
 * against its release.txt, or it searches a temporary folder for updates and collects their
 * manifest blocks and "F:1/path" lines into vpManifest. AddVerifonePackageToParameters later
 * writes those lines as pkg_inst.man into the parameters zip, together with embedded package
 * files. The static constructor hooks the loader handlers, which check serial numbers on connect,
 * store serial, inventory and license state after loading, and merge license files into published
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using Lanlara.Xml;
using Lanlara.PublishPlugIn;

using Lanlara.LogRoute;

namespace Lanlara.BelveLix
{
    public partial class BRAVADORPublisher2 : Lanlara.PublishLibrary.TLVFileGenerator
    {
        /// <summary>
        /// Adds found installation blocks to installationOSBlocks, appends package lines to
        /// vpManifest and sets minVersionFailed. Only the search branch sets minVersionFailed, so
        /// the validation branch leaves it false. Any exception is logged and swallowed, so callers
        /// keep whatever changes to the manifests and lists were made before it.
        /// </summary>
        private void MakeArchiveForOSLoading(Lanlara.BelveLix.Models.TerminalInfo terminalInfo, Lanlara.PublishLibrary.Manifest oldManifest, Lanlara.PublishLibrary.Manifest newManifest,
            List<Lanlara.PublishLibrary.BlockManifest> installationOSBlocks, ref string vpManifest,
            out bool minVersionFailed, Dictionary<string, Lanlara.BelveLix.Models.ReleaseTxtInfo> releaseTxtInfoInstallations)
        {
            // The out parameter must be assigned before any path leaves the method, including the
            // exception path.
            minVersionFailed = false;
            // Filled by whichever check runs, and used as the reason text when the OS is rejected.
            string installationErrorMessage = "";
            try
            {
                Log.Write(string.Format(Lanlara.Xml.Messages.Get("PreparingOSForLoading_BelveLix"), TerminalName));
                //soft to forbid for upgrade, if terminal already flash with this soft version.
                //value example: "2.0.10.17|2.0.9.12|2.0.8.12"; type: string
                string forbiddenSoftVersions = FindForbiddenSoftVersions();

                // GetOSFileName returns null when the terminal has no installed-OS node, which
                // sends control to the search branch below.
                string osFileName = GetOSFileName(Document, TerminalName);

                // With a null osFileName the concatenation still succeeds, giving the folder plus
                // a trailing backslash. This value is replaced by the block's path whenever a
                // block is found.
                string releaseTxtFilePath = FolderName + "\\" + osFileName;
                Lanlara.PublishLibrary.BlockManifest osBlock = null;
                if (osFileName != null)
                {
                    // The new manifest wins; the old one is searched only when the new one has no
                    // block with that file name.
                    osBlock = newManifest.FindBlockByPathFileNameOnly(osFileName) ?? oldManifest.FindBlockByPathFileNameOnly(osFileName);
                }

                if (osBlock != null)
                {
                    releaseTxtFilePath = FolderName + "\\" + osBlock.path;
                    Lanlara.BelveLix.Models.ReleaseTxtInfo releaseTxtInfo = new Lanlara.BelveLix.Models.ReleaseTxtInfo();
                    // If ParseReleaseTxt returns false, every check is skipped and the block stays
                    // in both manifests; only a warning is logged.
                    if (releaseTxtInfo.ParseReleaseTxt(releaseTxtFilePath))
                    {
                        Log.Write(string.Format(Lanlara.Xml.Messages.Get("TestOSSoft_BRAVADOR"),
                            releaseTxtInfo.deviceModel ?? "", releaseTxtInfo.product ?? "", releaseTxtInfo.version ?? "", releaseTxtInfo.buildDate ?? "",
                            releaseTxtInfo.minVersionOS ?? "", releaseTxtInfo.minVersionEOS ?? "", releaseTxtInfo.minVersionCTLS ?? "", releaseTxtInfo.partitionNumber ?? "", releaseTxtInfo.controllerBT ?? ""));
                        // Starts as Failed, so a product that reaches neither helper ends up
                        // removed below.
                        Checkers.SoftChecker.CheckSoftOSResult checkResult = Checkers.SoftChecker.CheckSoftOSResult.Failed;
                        string currentProduct = ProductNames.GetProductName(releaseTxtInfo.product);
                        // "OS" goes through the OS check, which also receives the forbidden
                        // version list. Other recognized products need a current version entry in
                        // terminalInfo and are checked against the model chosen by
                        // GetModelForProduct.
                        if (currentProduct == "OS")
                        {
                            checkResult = Checkers.SoftChecker.CheckOSForTerminalHelper(releaseTxtInfo, terminalInfo, true, forbiddenSoftVersions, out installationErrorMessage);
                        }
                        else if (!string.IsNullOrEmpty(currentProduct) && terminalInfo.terminalOSVersions[currentProduct] != null)
                        {
                            string model = GetModelForProduct(terminalInfo, currentProduct);
                            checkResult = Checkers.SoftChecker.CheckSystemComponentForTerminalHelper(releaseTxtInfo, terminalInfo, model, false, currentProduct, out installationErrorMessage);
                        }
                        else
                        {
                            // An unknown or unversioned product leaves checkResult at Failed, so
                            // the block is removed with this message as the reason.
                            installationErrorMessage = Lanlara.Xml.Messages.Get("NoVersionForSystemComponent_BRAVADOR");
                        }

                        if (checkResult == Checkers.SoftChecker.CheckSoftOSResult.Success)
                        {
                            Log.Write(string.Format(Lanlara.Xml.Messages.Get("CorrectOS_BRAVADOR"), releaseTxtInfo.version, TerminalName));
                        }
                        else
                        {
                            // A minimum-version failure replaces the helper's message with a fixed
                            // one and logs the release's minimum OS, EOS and CTLS versions as a
                            // warning.
                            if (checkResult == Checkers.SoftChecker.CheckSoftOSResult.FailedMinVersion)
                            {
                                installationErrorMessage = Lanlara.Xml.Messages.Get("NeededOSNotFound_BRAVADOR");
                                Log.Write(string.Format(Lanlara.Xml.Messages.Get("MinVersionCheckFailed_BRAVADOR"),
                                        releaseTxtInfo.product ?? "", releaseTxtInfo.version ?? "", releaseTxtInfo.buildDate ?? "", releaseTxtInfo.deviceModel ?? "",
                                        releaseTxtInfo.minVersionOS ?? "", releaseTxtInfo.minVersionEOS ?? "", releaseTxtInfo.minVersionCTLS ?? ""),
                                            Log.LogLevel.WARNING);
                            }
                            // Every non-success result drops the OS block from both manifests by
                            // its path, and the rejection is both logged and printed.
                            RemoveBlockFromManifests(oldManifest, newManifest, osBlock);
                            string errMsg = string.Format(Lanlara.Xml.Messages.Get("WrongOSForTerminal_BRAVADOR"), TerminalName, installationErrorMessage);
                            Log.Write(errMsg);
                            FirePrintMessage(errMsg);
                        }
                    }
                    else
                    {
                        Log.Write(Lanlara.Xml.Messages.Get("ReleaseTxtFormatErrorOrAbsent_BRAVADOR"), Log.LogLevel.WARNING);
                    }
                }
                else
                {
                    // Keyed by product name. A product can map to null, and such entries are
                    // skipped both when collecting blocks and when writing lines.
                    Dictionary<string, Lanlara.PublishLibrary.BlockManifest> softwareUpdatesBlocks = new Dictionary<string, Lanlara.PublishLibrary.BlockManifest>();
                    List<string> listProductsFromTerminalInfo;
                    // A per-terminal working folder under OSes. It is deleted recursively after
                    // the archive step only if nothing throws first, because the catch below only
                    // logs.
                    string tempDirectory = Lanlara.Xml.Util.GetTempFolder("OSes\\" + TerminalName, false);

                    // Fills softwareUpdatesBlocks and reports two things: the product list taken
                    // from terminalInfo (or null) and whether a minimum-version check failed.
                    SearchOSForTerminal(tempDirectory, softwareUpdatesBlocks, out minVersionFailed, out listProductsFromTerminalInfo, releaseTxtInfoInstallations, terminalInfo, out installationErrorMessage);
                    foreach (KeyValuePair<string, Lanlara.PublishLibrary.BlockManifest> changedUpdate in softwareUpdatesBlocks)
                    {
                        if (changedUpdate.Value != null)
                        {
                            installationOSBlocks.Add(changedUpdate.Value);
                        }
                    }
                    // The count also includes blocks the caller placed in installationOSBlocks
                    // before this call, not only those just found.
                    if (installationOSBlocks.Count > 0)
                    {
                        StringBuilder parametersArraysPart = new StringBuilder();
                        // Lines follow the product order from terminalInfo when it is available.
                        // Example: products ["OS","EXTPP_FW"] with blocks for both give "F:1/<os
                        // path>\r\nF:1/<pinpad path>\r\n". Products without a block are skipped.
                        if (listProductsFromTerminalInfo != null)
                        {
                            foreach (string product in listProductsFromTerminalInfo)
                            {
                                if (product != null && softwareUpdatesBlocks.ContainsKey(product) && softwareUpdatesBlocks[product] != null)
                                {
                                    parametersArraysPart.AppendFormat("F:1/{0}\r\n", softwareUpdatesBlocks[product].path);
                                }
                            }
                        }
                        else
                        {
                            // Without a product list, OS is placed first, followed by
                            // ProductNames.systemComponents in their declared order.
                            List<string> newProducts = new List<string>(ProductNames.systemComponents);
                            newProducts.Insert(0, "OS");
                            foreach (string product in newProducts)
                            {
                                if (softwareUpdatesBlocks.ContainsKey(product) && softwareUpdatesBlocks[product] != null)
                                {
                                    parametersArraysPart.AppendFormat("F:1/{0}\r\n", softwareUpdatesBlocks[product].path);
                                }
                            }
                        }
                        // Runs in both outcomes, removing the first installation block whose path
                        // matches an InstallationOSPreset file name.
                        RemoveOldOSBlockFromManifests(oldManifest, newManifest);
                        // Appends rather than replaces, so any text already in vpManifest stays in
                        // front of these lines.
                        vpManifest += parametersArraysPart.ToString();

                        //we have to return copies of files in plugin directory, because these files will be removed after this method. 
                        string newFolderName = FolderName + Lanlara.Xml.Util.EscapeFileName(TerminalName) + "\\";
                        foreach (Lanlara.PublishLibrary.BlockManifest block in installationOSBlocks)
                        {
                            // The target is FolderName plus the escaped terminal name. Only the
                            // file name of each block's source path is kept, and an existing copy
                            // is overwritten.
                            string newFileName = newFolderName + Path.GetFileName(block.fileName);
                            File.Copy(block.fileName, newFileName, true);
                        }
                        Log.Write(string.Format(Lanlara.Xml.Messages.Get("ArchiveWithOSCreated_BelveLix"),""));
                    }
                    else
                    {
                        Log.Write(string.Format(Lanlara.Xml.Messages.Get("OSNotFound_BRAVADOR"), TerminalName));
                        RemoveOldOSBlockFromManifests(oldManifest, newManifest);
                    }

                    //after archive is done - we delete temporary folder.
                    Directory.Delete(tempDirectory, true);
                }

            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Resolves the installed OS file name for a terminal. Plugin parameters read from the
        /// terminal's schema element give the path of the node holding the name. That node's text
        /// is reduced to a file name and passed through OnNewFileNameForBlock with
        /// NewFileNameForBlock, and the result is what the manifests are searched by. Returns null
        /// when the terminal or node is missing, or on any exception, which is logged.
        /// </summary>
        private string GetOSFileName(Lanlara.ConfigMaster.Automation.DocumentProxy doc, string terminalId)
        {
            try
            {
                Lanlara.Xml.XmlNodeCM terminalElement = Lanlara.PublishLibrary.NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
                if (terminalElement != null)
                {
                    Lanlara.BelveLix.Models.PluginParametersInfo pluginParams = new Lanlara.BelveLix.Models.PluginParametersInfo();
                    BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalElement), pluginParams);
                    Lanlara.Xml.XmlNodeCM osNameNode = Lanlara.Xml.XmlWithSchemaDocument.GetNode(terminalElement, pluginParams.pathToInstalledOSName);
                    if (osNameNode != null)
                    {
                        string osFileName = Path.GetFileName(osNameNode.InnerText);
                        osFileName = Lanlara.PublishLibrary.TLVFileGenerator.OnNewFileNameForBlock(osFileName, osNameNode, doc.GetSchemaElement(osNameNode), doc.Schema, NewFileNameForBlock);
                        return osFileName;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Accepts a parsed release only when both device model and version are non-empty; every
        /// other field may be missing.
        /// </summary>
        internal static bool CheckReleaseTxtForFields(Lanlara.BelveLix.Models.ReleaseTxtInfo releaseTxtInfo)
        {
            if (string.IsNullOrEmpty(releaseTxtInfo.deviceModel) || string.IsNullOrEmpty(releaseTxtInfo.version))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs once before the type is first used, so the static loader handlers below are
        /// subscribed a single time per application domain, however many publishers are created.
        /// </summary>
        static BRAVADORPublisher2()
        {
            Lanlara.PublishLibrary.Loader.OnFileUploaded += new Lanlara.PublishLibrary.Loader.OnFileUploadedHandler(Loader_OnFileUploaded);
            Lanlara.PublishLibrary.Loader.OnTerminalLoaded += new Lanlara.PublishLibrary.Loader.OnTerminalLoadedHandler(Loader_OnTerminalLoaded);
            Lanlara.PublishLibrary.Loader.OnTerminalConnectingEx += new Lanlara.PublishLibrary.Loader.TerminalConnectingEx(Loader_OnTerminalConnectingEx);
            Lanlara.PublishLibrary.Loader.OnTerminalLoading += new Lanlara.PublishLibrary.Loader.TerminalLoading(Loader_OnTerminalLoading);
        }

        /// <summary>
        /// Looks the block up by its path in each manifest separately and removes whichever copies
        /// exist. The warning is logged even when neither manifest held the block.
        /// </summary>
        private static void RemoveBlockFromManifests(Lanlara.PublishLibrary.Manifest oldManifest, Lanlara.PublishLibrary.Manifest newManifest, Lanlara.PublishLibrary.BlockManifest block)
        {
            Lanlara.PublishLibrary.BlockManifest oldBlock = oldManifest.FindBlockByPathFileNameOnly(block.path);
            Lanlara.PublishLibrary.BlockManifest newBlock = newManifest.FindBlockByPathFileNameOnly(block.path);
            if (oldBlock != null)
            {
                oldManifest.Blocks.Remove(oldBlock);
            }
            if (newBlock != null)
            {
                newManifest.Blocks.Remove(newBlock);
            }

            Log.Write(string.Format(Lanlara.Xml.Messages.Get("RemoveBlockFromManifest_BelveLix"), "RemoveBlockFromManifests"), global::Lanlara.LogRoute.Log.LogLevel.WARNING);
        }

        /// <summary>
        /// Returns the ForbiddenSoftVersionsForUpdateOS set attribute of the FileName element under
        /// the first Installation preset whose schema element has any set attributes, or null.
        /// Presets after that first one are never consulted, even when it lacks this attribute.
        /// </summary>
        private string FindForbiddenSoftVersions()
        {
            List<Lanlara.Xml.XmlNodeCM> intoOSPreset = Lanlara.Xml.XmlWithSchemaDocument.GetNodesBySchemaPath(Document.Xml, "UNIPOS.Common\\InstallationOSPreset\\Installation");
            string forbiddenSoftVersions = null;
            foreach (Lanlara.Xml.XmlNodeCM fileNamePresets in intoOSPreset)
            {
                //softwareKey example: "FileName";
                //type:                string
                Lanlara.Xml.XmlNodeCM elem = Lanlara.Xml.XmlWithSchemaDocument.GetChildByName(fileNamePresets, "FileName");

                Lanlara.Xml.Pair<string, string>[] setAttributes = Lanlara.ConfigMaster.Attributes.SchemeAttributes.ExtractSetAttributes(Document.GetSchemaElement(elem));
                if (setAttributes != null)
                {
                    foreach (Lanlara.Xml.Pair<string, string> set in setAttributes)
                    {
                        // Attribute names compare case-insensitively, and the first match wins.
                        if (set.First.Equals("ForbiddenSoftVersionsForUpdateOS", StringComparison.OrdinalIgnoreCase))
                        {
                            forbiddenSoftVersions = set.Second;
                            break;
                        }
                    }
                    // Stops after the first preset that has set attributes, whether or not the
                    // name matched.
                    break;
                }
            }

            return forbiddenSoftVersions;
        }

        /// <summary>
        /// Finds the first INSTALLATION_FILE block in the old manifest whose path ends,
        /// case-insensitively, with the file name of any InstallationOSPreset FileName. Blocks with
        /// that path are then removed from both manifests. Example: preset text "C:\os\pack.zip"
        /// reduces to "pack.zip", which matches the block path "files\pack.zip". Nothing is removed
        /// or logged when no block matches.
        /// </summary>
        private void RemoveOldOSBlockFromManifests(Lanlara.PublishLibrary.Manifest oldManifest, Lanlara.PublishLibrary.Manifest newManifest)
        {
            List<Lanlara.Xml.XmlNodeCM> intoOSPreset = null;
            Lanlara.PublishLibrary.BlockManifest block = null;
            foreach (Lanlara.PublishLibrary.BlockManifest oldBlock in oldManifest.Blocks)
            {
                if (oldBlock.type == Lanlara.PublishLibrary.Manifest.INSTALLATION_FILE && !string.IsNullOrEmpty(oldBlock.path))
                {
                    // Presets are read lazily, only once, and only if an installation block with a
                    // path exists.
                    if (intoOSPreset == null)
                    {
                        intoOSPreset = Lanlara.Xml.XmlWithSchemaDocument.GetNodesBySchemaPath(Document.Xml, "UNIPOS.Common\\InstallationOSPreset\\Installation");
                    }
                    foreach (Lanlara.Xml.XmlNodeCM fileNamePresets in intoOSPreset)
                    {
                        Lanlara.Xml.XmlNodeCM fileNameNode = Lanlara.Xml.XmlWithSchemaDocument.GetChildByName(fileNamePresets, "FileName");
                        if (fileNameNode != null)
                        {
                            string osFileName = Path.GetFileName(fileNameNode.InnerText);
                            // Empty preset names are skipped, since every path ends with an empty
                            // string.
                            if (!string.IsNullOrEmpty(osFileName) && oldBlock.path.EndsWith(osFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                block = oldBlock;
                                break;
                            }
                        }
                    }
                    // Leaves the outer loop as soon as the inner loop finds a match, so the first
                    // matching block in manifest order is the one removed.
                    if (block != null)
                    {
                        break;
                    }
                }
            }

            if (block != null)
            {
                // Removal goes by path again, so the new manifest loses its block with the same
                // path even though only the old manifest was scanned.
                Lanlara.PublishLibrary.BlockManifest oldBlock = oldManifest.FindBlockByPathFileNameOnly(block.path);
                Lanlara.PublishLibrary.BlockManifest newBlock = newManifest.FindBlockByPathFileNameOnly(block.path);
                if (oldBlock != null)
                {
                    oldManifest.Blocks.Remove(oldBlock);
                }
                if (newBlock != null)
                {
                    newManifest.Blocks.Remove(newBlock);
                }

                Log.Write(string.Format(Lanlara.Xml.Messages.Get("RemoveBlockFromManifest_BelveLix"), "RemoveOldOSBlockFromManifests"), global::Lanlara.LogRoute.Log.LogLevel.WARNING);
            }
        }

        /// <summary>
        /// Pinpad and dockstation firmware are checked against their own device models. Every other
        /// product, including unknown ones, uses the terminal model.
        /// </summary>
        private static string GetModelForProduct(Lanlara.BelveLix.Models.TerminalInfo terminalInfo, string currentProduct)
        {
            switch (currentProduct)
            {
                case "EXTPP_FW":
                    return terminalInfo.pinpadModel;

                case "DOCKSTATION_FW":
                    return terminalInfo.dockstationModel;

                default:
                    return terminalInfo.terminalModel;
            }
        }

        /// <summary>
        /// After a terminal is loaded, this handler updates the terminal's serial and inventory
        /// numbers in the document, records the license state in the log preset, refreshes WKeys
        /// status, and saves the changed records to the database.
        /// </summary>
        private static void Loader_OnTerminalLoaded(Lanlara.ConfigMaster.Automation.DocumentProxy doc, string terminalName, string serialNumber, string sam)
        {
            bool isPartial = false;
            Lanlara.Xml.XmlNodeCM terminalElement = null;
            try
            {
                terminalElement = Lanlara.PublishLibrary.NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalName);
                if (terminalElement != null)
                {
                    // A partial node is loaded with its references under the document lock, and
                    // isPartial makes the finally block free it again.
                    if (Lanlara.Xml.XmlWithSchemaDocument.IsPartialNode(terminalElement))
                    {
                        lock (doc.Xml)
                        {
                            doc.LoadNodeAndReferenced(terminalElement.ParentNode, ref terminalElement);
                        }
                        isPartial = true;
                    }
                    bool wasChanged = false;
                    bool isLogChanged = false;
                    // Looked up before any change, so the log record can be saved later if the
                    // license state changes.
                    Lanlara.Xml.XmlNodeCM logNode = FindLogNode(doc, terminalElement, "UNIPOS.Common\\LogPreset\\Log");

                    Lanlara.Xml.XmlNodeCM snNode = Lanlara.Xml.XmlWithSchemaDocument.GetNode(terminalElement, "SerialNo");
                    // Serial, inventory and license updates all depend on the terminal having a
                    // SerialNo node and the loader reporting a serial number.
                    if (snNode != null && !string.IsNullOrEmpty(serialNumber))
                    {
                        MethodInvoker inventoryNoHandler = null;
                        MethodInvoker serialNoHandler = null;
                        Lanlara.Xml.XmlNodeCM invNode = Lanlara.Xml.XmlWithSchemaDocument.GetNode(terminalElement, "InventoryNo");
                        // This must run before the serial number is written, because it compares
                        // against the old serial; once SerialNo holds the new value the test would
                        // be false. A changed serial clears InventoryNo.
                        if (invNode != null && snNode.InnerText != serialNumber)
                        {
                            string reportInventory = string.Format(Lanlara.Xml.Messages.Get("ReportFileSetNewValue_BRAVADOR"), invNode.Name, invNode.InnerText, "");
                            Log.Write(reportInventory, global::Lanlara.LogRoute.Log.LogLevel.WARNING);
                            // When called off the UI thread and a plugin tree exists, the edit is
                            // marshalled through the tree's Invoke. Otherwise the document is
                            // edited directly on this thread.
                            if ((TerminalLoading.Plugin != null) && (TerminalLoading.Plugin.Tree.InvokeRequired))
                            {
                                if (inventoryNoHandler == null) inventoryNoHandler = new MethodInvoker(() => { doc.SetInnerText(invNode, "", false, false); });
                                TerminalLoading.Plugin.Tree.Invoke(inventoryNoHandler);
                            }
                            else doc.SetInnerText(invNode, "", false, false);
                            wasChanged = true;
                        }
                        if (snNode.InnerText != serialNumber)
                        {
                            string reportSN = string.Format(Lanlara.Xml.Messages.Get("ReportFileSetNewValue_BRAVADOR"), snNode.Name, snNode.InnerText, serialNumber);
                            Log.Write(reportSN, global::Lanlara.LogRoute.Log.LogLevel.WARNING);
                            if ((TerminalLoading.Plugin != null) && (TerminalLoading.Plugin.Tree.InvokeRequired))
                            {
                                if (serialNoHandler == null) serialNoHandler = new MethodInvoker(() => { doc.SetInnerText(snNode, serialNumber, false, false); });
                                TerminalLoading.Plugin.Tree.Invoke(serialNoHandler);
                            }
                            else doc.SetInnerText(snNode, serialNumber, false, false);
                            wasChanged = true;
                        }

                        // Without a SAM, the license is looked up in the parameters by serial
                        // number, and a null result leaves the log untouched. With a SAM, the
                        // terminal is recorded as licensed.
                        if (string.IsNullOrEmpty(sam))
                        {
                            bool? isSAMFound = CheckLicenseForTerminalInParameters(doc, terminalName, serialNumber, doc.GetSchemaElement(terminalElement));
                            if (isSAMFound.HasValue)
                            {
                                isLogChanged |= SetLicensedInLog(doc, terminalElement, isSAMFound.Value);
                            }
                        }
                        else
                        {
                            isLogChanged |= SetLicensedInLog(doc, terminalElement, true);
                        }
                    }


                    // WKeys status is refreshed even when no serial number was reported.
                    wasChanged |= SetWKeysStatus(doc, terminalElement);
                    if (wasChanged && terminalElement != null && terminalElement.ParentNode != null)
                    {
                        // The terminal record is saved only when something changed, it still has a
                        // parent, and its record anchor is not empty.
                        Lanlara.Xml.CAnchor nodeAnchor = Lanlara.Xml.XmlWithSchemaDocument.GetRecordAnchor(terminalElement, true);
                        if (!nodeAnchor.IsEmpty())
                        {
                            doc.SaveNodeToDB(nodeAnchor, null, true);
                            Log.Write("%NodeUpdated_BelveLix%", new string[] { terminalName }, Lanlara.LogRoute.Log.LogLevel.WARNING);
                        }
                    }

                    if (isLogChanged && logNode != null)
                    {
                        // Log changes are saved through the log node's referenced record anchor,
                        // separately from the terminal record.
                        Lanlara.Xml.CAnchor nodeAnchor = Lanlara.Xml.XmlWithSchemaDocument.GetRecordAnchorRef(logNode, true);
                        if (!nodeAnchor.IsEmpty())
                        {
                            doc.SaveNodeToDB(nodeAnchor, null, true);
                            Log.Write("%NodeUpdated_BelveLix%", new string[] { terminalName }, Lanlara.LogRoute.Log.LogLevel.WARNING);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                // Frees only what this handler loaded; a node that was already fully loaded is
                // left alone.
                if (isPartial)
                {
                    lock (doc.Xml)
                    {
                        doc.FreeNode(terminalElement);
                    }
                }
            }
        }

        /// <summary>
        /// Before connecting, rejects a terminal whose configured serial number differs from the
        /// connecting device's by setting info.ErrorResult. Any exception is only logged, and the
        /// connection is not rejected.
        /// </summary>
        private static void Loader_OnTerminalConnectingEx(Lanlara.PublishLibrary.Loader.TerminalConnectingExInfo info)
        {
            try
            {
                Lanlara.Xml.XmlNodeCM terminalNode = Lanlara.PublishLibrary.NodeNamesResolverStatic.GetTerminalNodeFromDocument(info.Document, info.TerminalId);
                try
                {
                    string termSN = String.Empty;//var for check serial number

                    if (terminalNode != null)
                    {
                        if (Lanlara.Xml.XmlWithSchemaDocument.IsPartialNode(terminalNode))
                        {
                            lock (info.Document.Xml)
                            {
                                info.Document.LoadNodeAndReferenced(terminalNode.ParentNode, ref terminalNode);
                            }
                        }
                        // check serial Number from database
                        Lanlara.Xml.XmlNodeCM SerialNumberCheck = Lanlara.Xml.XmlWithSchemaDocument.GetNode(terminalNode, "SerialNoCheck");//reference to SerialNumberCheck
                        if (SerialNumberCheck != null)
                        {
                            System.Xml.Schema.XmlSchemaElement elemScSN = info.Document.GetSchemaElement(SerialNumberCheck);//find Schema element of SerialNumberCheck

                            // Converts the selected enumeration text to its value. A non-numeric
                            // value throws and is logged by the inner catch, so no error result is
                            // set.
                            int selectedSN = int.Parse(Lanlara.Xml.XmlWithSchemaDocument.GetEnumerationValue(SerialNumberCheck.InnerText, elemScSN));//check enum index
                            // Only value 1 enables the check; any other value lets the connection
                            // through.
                            if (selectedSN == 1)
                            {
                                Lanlara.Xml.XmlNodeCM termSNNode = Lanlara.Xml.XmlWithSchemaDocument.GetNode(terminalNode, "SerialNo");//reference to serialNo
                                if (termSNNode != null) termSN = termSNNode.InnerText;

                                // An empty stored serial never blocks. Otherwise a
                                // case-insensitive mismatch yields "-1:" followed by the stored
                                // serial. Example: stored "AB12" with device "ab12" passes, while
                                // device "AB13" gives "-1:AB12".
                                if (!string.IsNullOrEmpty(termSN) && !termSN.Equals(info.SerialNumber, StringComparison.OrdinalIgnoreCase))
                                {
                                    info.ErrorResult = "-1:" + termSN;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Lanlara.LogRoute.Log.Write(ex);
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
        }

        /// <summary>
        /// Before loading, merges a license file found for the terminal's SAM or physical number
        /// into its published parameters file, then refreshes that file's block in the manifest on
        /// disk.
        /// </summary>
        private static void Loader_OnTerminalLoading(Lanlara.ConfigMaster.Automation.DocumentProxy doc, string terminalID, string physicalNumber, string sam)
        {
            try
            {
                Lanlara.Xml.XmlNodeCM terminalElement = Lanlara.PublishLibrary.NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalID);
                bool separatePublishFolderForTerminal = false;
                List<Lanlara.Xml.Pair<string, Lanlara.Xml.Pair<string, bool>>> forcedSettings = Lanlara.Xml.XmlWithSchemaDocument.GetForcedSettings(doc.Schema);
                // Only the SeparatePublishFolderForTerminal forced setting is used here. Other
                // settings are ignored, and the last matching entry wins.
                foreach (Lanlara.Xml.Pair<string, Lanlara.Xml.Pair<string, bool>> item in forcedSettings)
                {
                    switch (item.First)
                    {
                        case "SeparatePublishFolderForTerminal":
                            separatePublishFolderForTerminal = Lanlara.ConfigMaster.Automation.Settings.IsTRUEstring(item.Second.First);
                            break;
                    }
                }

                string mnfFileName = terminalID + ".mnf";
                // Example: publish folder "C:\Pub" and terminal "T1" give "C:\Pub\T1\" with
                // separate folders and "C:\Pub\" without.
                string terminalPublishFolder = Lanlara.PublishLibrary.PublishPluginSettings.ConfigPublishFolder + '\\' + (separatePublishFolderForTerminal ? terminalID + '\\' : "");


                System.Xml.Schema.XmlSchemaElement elemTerritory = doc.GetSchemaElement(terminalElement);
                string parametersFileName = GetParametersFileName(elemTerritory, terminalPublishFolder, terminalID);

                //even in not bravador1 we should at least work with manifest file, if it exists.
                if (File.Exists(terminalPublishFolder + mnfFileName))
                {
                    string directory = Lanlara.Xml.Util.GetTempFolder("License", false);
                    // SAM takes priority over the physical number. With neither, nothing is
                    // searched and the files stay unchanged.
                    string keyToSearch = !string.IsNullOrEmpty(sam) ? sam : !string.IsNullOrEmpty(physicalNumber) ? physicalNumber : null;
                    if (keyToSearch != null)
                    {
                        // A null file name means no license was found for this key, so the
                        // parameters and manifest are untouched.
                        string fileName = GetFileNameForLicense(keyToSearch, directory, doc);
                        if (fileName != null)
                        {
                            AddLicenseFileToParameters(fileName, parametersFileName, terminalID, doc);
                            // The license file is deleted once it has been merged into the
                            // parameters.
                            File.Delete(fileName);

                            //update in db info about the parameters file in the manifest
                            Lanlara.PublishLibrary.Manifest manifest = new Lanlara.PublishLibrary.Manifest(terminalPublishFolder + mnfFileName, null); //we want to open it
                            // The parameters block is looked up by file name only. When the
                            // manifest has no such block, the manifest is not rewritten.
                            Lanlara.PublishLibrary.BlockManifest parBlock = manifest.FindBlockByPath(Path.GetFileName(parametersFileName));
                            if (parBlock != null)
                            {
                                // The size and the checksum are both refreshed: the signature when
                                // parameter signing is enabled, the plain checksum otherwise.
                                parBlock.size = (int)(new FileInfo(parametersFileName)).Length;
                                using (BinaryReader br = new BinaryReader(File.Open(parametersFileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                                {
                                    // The handler is static, so a temporary publisher holding this
                                    // document is created just to reach the instance checksum
                                    // calculation.
                                    parBlock.checksum = new BRAVADORPublisher2 { Document = doc }.CalculateChecksum(br.ReadBytes((int)br.BaseStream.Length), parametersFileName);
                                }
                                // Rewrites the manifest in the publish folder so the new size and
                                // checksum are stored.
                                manifest.Generate(terminalPublishFolder, terminalID, 1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
        }

        /// <summary>
        /// Adds the package manifest and embedded package files to the parameters zip, or removes
        /// them, then updates the parameters block's size and checksum. block.version records what
        /// happened: null after adding, "True" or "False" on the removal paths.
        /// </summary>
        private void AddVerifonePackageToParameters(List<Lanlara.PublishLibrary.BlockManifest> blocks, string tempFolder, string parametersFileName, string vpManifest, Lanlara.PublishLibrary.Manifest response)
        {
            try
            {
                // The model is later compared lower-cased against
                // BRAVADORPublisherNames.excludedModels, and a null model counts as not excluded.
                string model = BRAVADORHelpers.GetModel(response);
                string manifestName = tempFolder + "pkg_inst.man";
                //special flag - we remove "Verifone package" files from slave parameters only if flag is annouced in the file's schema as RemoveEmptyParamZipFromManifest
                bool canRemoveVerifonePackageFolder = Lanlara.Xml.XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "RemoveEmptyParamZipFromManifest");

                //if model was already excluded from canRemoveVerifonePackageFolder flags in schema - there are no changes related to vp in manifest and parameters. 
                //So vpManifest will be empty. Therefore if vpManifest is empty and we have excluded model - we will not change blocks for this parameters file.
                if (model == null || !BRAVADORPublisherNames.excludedModels.Contains(model.ToLower()))
                {
                    //if we didnt find files with correct name - we make line manually
                    if (string.IsNullOrEmpty(vpManifest))
                    {
                        // Rebuilds the lines from the given blocks in block order. A block gets an
                        // "F:1/path" line when its file name ends with the installed OS name or
                        // matches a software part name.
                        string osFileName = GetOSFileName(Document, TerminalName);
                        List<Lanlara.Xml.Pair<int, string>> softwareFileNames = GetSoftwarePartsFileNames(Document, TerminalName);
                        

                        StringBuilder parametersArraysPart = new StringBuilder();

                        foreach (Lanlara.PublishLibrary.BlockManifest block in blocks)
                        {
                            string fileName = Path.GetFileName(block.path);
                            if (osFileName != null && fileName != null && fileName.EndsWith(osFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                parametersArraysPart.AppendFormat("F:1/{0}\r\n", block.path);
                            }
                            else if (IsFileNameIsSoftwareName(fileName, softwareFileNames))
                            {
                                parametersArraysPart.AppendFormat("F:1/{0}\r\n", block.path);
                            }
                        }
                        vpManifest = parametersArraysPart.ToString();
                    }

                    // pkg_inst.man is written as ASCII only when there are lines; otherwise no
                    // such file is created in the temp folder.
                    if (vpManifest.Length > 0)
                    {
                        manifestName = tempFolder + "pkg_inst.man";

                        using (BinaryWriter bw = new BinaryWriter(File.Open(manifestName, FileMode.Create, FileAccess.ReadWrite)))
                        {
                            bw.Write(Encoding.ASCII.GetBytes(vpManifest));
                        }
                    }
                    foreach (Lanlara.PublishLibrary.BlockManifest block in blocks)
                    {
                        // The parameters block is the one whose path ends the parameters file
                        // path, and only the first such block is changed.
                        if (parametersFileName.EndsWith(block.path, StringComparison.OrdinalIgnoreCase))
                        {
                            using (ICSharpCode.SharpZipLib.Zip.ZipFile zipUpdate = new ICSharpCode.SharpZipLib.Zip.ZipFile(parametersFileName))
                            {
                                //note: if we did not found specific files for bravador1 - we do nothing.

                                if (zipUpdate.Count > 0 || vpManifest.Length > 0)
                                {
                                    // When the zip has entries but vpManifest is empty, the zip
                                    // and version are left alone, though size and checksum are
                                    // still refreshed below.
                                    if (!string.IsNullOrEmpty(vpManifest))
                                    {
                                        // A manifest made only of line breaks splits into nothing
                                        // and goes to the removal branch instead.
                                        string[] splitedVpManifest = vpManifest.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                        if (splitedVpManifest.Length > 0)
                                        {
                                            List<string> newNames = new List<string>() { manifestName };

                                            // Every embedded resource whose name contains
                                            // VerifonePackage is extracted to the temp folder and
                                            // added to the zip after pkg_inst.man.
                                            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                                            foreach (string resourceName in resourceNames)
                                            {
                                                if (resourceName.Contains("VerifonePackage"))
                                                {
                                                    // Skips the word and the one separator after it.
                                                    // Example: "X.VerifonePackage.run.bin" gives
                                                    // "run.bin".
                                                    int startIndex = resourceName.IndexOf("VerifonePackage", StringComparison.Ordinal) + 1 + "VerifonePackage".Length;
                                                    string subresourceName = resourceName.Substring(startIndex);
                                                    string newFileName = tempFolder + subresourceName;

                                                    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                                                    {
                                                        if (resource != null)
                                                        {
                                                            byte[] resourceByteCode = new byte[resource.Length];
                                                            resource.Read(resourceByteCode, 0, resourceByteCode.Length);
                                                            using (BinaryWriter bw = new BinaryWriter(File.Open(newFileName, FileMode.Create, FileAccess.Write)))
                                                            {
                                                                bw.Write(resourceByteCode);
                                                            }
                                                        }
                                                    }

                                                    if (File.Exists(newFileName))
                                                    {
                                                        newNames.Add(newFileName);
                                                    }
                                                }
                                            }

                                            zipUpdate.BeginUpdate();
                                            foreach (string newName in newNames)
                                            {
                                                // Each entry is named by file name only, so it is
                                                // placed at the zip root; all additions are
                                                // committed as one update.
                                                zipUpdate.Add(newName, Path.GetFileName(newName));
                                            }
                                            zipUpdate.CommitUpdate();
                                            block.version = null;
                                        }
                                        else if (RemoveVerifonePackageFromParameters(parametersFileName))
                                        {
                                            block.version = true.ToString();
                                        }
                                    }
                                }
                                else if (canRemoveVerifonePackageFolder)
                                {
                                    // An empty zip with no lines is marked "True" only when the
                                    // schema flag allows removal, and the file itself is not
                                    // changed.
                                    block.version = true.ToString();
                                }
                            }
                            // Measured after the using block has disposed the zip, so size and
                            // checksum reflect the committed update.
                            block.size = (int)new FileInfo(parametersFileName).Length;

                            block.checksum = CalculateChecksumForFile(parametersFileName);
                            break;
                        }
                    }

                }
                else
                {
                    // For excluded models, package files are removed from the parameters and size
                    // and checksum are refreshed. Version becomes "False" only if the flag is set
                    // and something was actually removed.
                    foreach (Lanlara.PublishLibrary.BlockManifest block in blocks)
                    {
                        if (parametersFileName.EndsWith(block.path, StringComparison.OrdinalIgnoreCase))
                        {
                            bool wasRemoved = RemoveVerifonePackageFromParameters(parametersFileName);
                            block.size = (int)new FileInfo(parametersFileName).Length;

                            block.checksum = CalculateChecksumForFile(parametersFileName);
                            if (canRemoveVerifonePackageFolder && wasRemoved)
                            {
                                block.version = false.ToString();
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Lanlara.LogRoute.Log.Write(ex);
            }
        }
    }



}
