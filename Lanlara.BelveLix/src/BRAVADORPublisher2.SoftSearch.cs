/*
 * Picks the installation package to send to one terminal. It either checks an installation file it
 * is given against the terminal, or scans every configured Installation preset for the best match.
 * Both paths read forbidden-version settings from the schema of the first preset's FileName node
 * and ask SoftChecker.CheckSoftForTerminalHelper whether a candidate fits terminalInfo. On success
 * the package is copied into the terminal's output folder and described as a BlockManifest. A
 * per-terminal temp folder serves extraction and is deleted in the finally block once the outcome
 * is settled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.ConfigMaster.Automation;
using Lanlara.BelveLix.Checkers;
using Lanlara.BelveLix.Helpers;
using Lanlara.BelveLix.Models;
using Lanlara.PublishLibrary;
using Lanlara.Xml;
using CheckSoftOSResult = Lanlara.BelveLix.Checkers.SoftChecker.CheckSoftOSResult;

namespace Lanlara.BelveLix {
    public partial class BRAVADORPublisher2 : TLVFileGenerator {
        /// <summary>
        /// Returns the check result, with the package block and reasonFail as out values, and fills
        /// the caller-owned reqOSVersions. When installationFileName is non-null, that file is
        /// validated; when it is null, the presets are searched. A non-Failed result on the
        /// explicit path can still come with a null newInstallationBlock if the file is not split
        /// into parts.
        /// </summary>
        private CheckSoftOSResult SearchSoftForTerminal(
            Manifest response,
            TerminalInfo terminalInfo,
            string installationFileName,
            out BlockManifest newInstallationBlock,
            Dictionary<string, string> reqOSVersions,
            out string reasonFail,
            XmlNodeCM terminalNode,
            DocumentProxy doc,
            Manifest oldManifest)
        {
            // Starts as Failed, so any branch that never assigns it (short installation,
            // unreadable release text, no presets) reports failure.
            var res = CheckSoftOSResult.Failed;
            reasonFail = "";

            newInstallationBlock = null;
            // Cleared so entries from an earlier call do not carry over; the caller must pass a
            // non-null dictionary.
            reqOSVersions.Clear();

            // Per-terminal scratch folder for extracted parts; the finally block deletes it
            // recursively, so nothing placed here outlives the call.
            string installationFileRootFolderPath = Util.GetTempFolder("Soft\\" + TerminalName, false);

            // Destination folder for this terminal, built by plain concatenation: FolderName
            // "out\" with TerminalName "T1" gives "out\T1\".
            string destFolderBase = FolderName + Util.EscapeFileName(TerminalName) + @"\";

            try {
                // Every Installation preset in document order; in the scan below, order decides
                // which of several equal candidates is kept.
                List<XmlNodeCM> installationNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(Document.Xml,
                    "UNIPOS.Common\\InstallationPreset\\Installation");

                //Обработка SoftForbidden
                string _forbiddenVersions = null,
                    _forbiddenVersions2 = null;

                XmlNodeCM foundInstNode = null;
                // Forbidden versions come only from the schema element of the first preset's
                // FileName and then apply to every candidate; with no presets, both stay null.
                if (installationNodes.Count > 0) {
                    XmlNodeCM fileNameNode =
                        XmlWithSchemaDocument.GetChildByName(installationNodes[0], "FileName");

                    // The schema element may carry no set attributes, in which case pairs is null
                    // and nothing is read.
                    var pairs = SchemeAttributes.ExtractSetAttributes(Document.GetSchemaElement(fileNameNode));
                    if (pairs != null) {
                        // Names are matched case-insensitively; if a name repeats, the last value
                        // wins.
                        foreach (Pair<string, string> p in pairs) {
                            if (p.First.Equals("ForbiddenVersions", StringComparison.OrdinalIgnoreCase)) {
                                _forbiddenVersions = p.Second;
                            }

                            if (p.First.Equals("ForbiddenVersions2", StringComparison.OrdinalIgnoreCase)) {
                                _forbiddenVersions2 = p.Second;
                            }
                        }
                    }

                    // Finds the preset whose FileName file part ends the given path,
                    // case-insensitively, and stops at the first hit: "C:\tmp\app_1.2.zip" matches
                    // FileName "dir\app_1.2.zip" because both yield "app_1.2.zip". An empty
                    // FileName text gives an empty suffix, which matches any path.
                    if (installationFileName != null) {
                        foreach (XmlNodeCM installationNode in installationNodes) {
                            fileNameNode = XmlWithSchemaDocument.GetChildByName(installationNode,
                                "FileName"
                            );
                            if (fileNameNode != null) {
                                string installationFileNameFromSchema = Path.GetFileName(fileNameNode.InnerText);
                                if (installationFileName.EndsWith(installationFileNameFromSchema, StringComparison.OrdinalIgnoreCase)) {
                                    foundInstNode = installationNode;
                                    break;
                                }
                            }
                        }
                    }
                }

                // ForbiddenVersions2 overrides ForbiddenVersions whenever it is non-empty.
                if (!string.IsNullOrEmpty(_forbiddenVersions2)) {
                    _forbiddenVersions = _forbiddenVersions2;
                }

                // Explicit-file path: the candidate is described by the release text read from the
                // file itself rather than by preset fields.
                if (installationFileName != null) {
                    ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();
                    // When parsing fails, the else branch logs a warning and sets reasonFail, and
                    // res stays Failed.
                    bool result = releaseTxtInfo.ParseReleaseTxt(installationFileName);
                    if (result) {
                        LogRoute.Log.Write(string.Format(Messages.Get("TestInstallationSoft_BRAVADOR"),
                            releaseTxtInfo.deviceModel ?? "", releaseTxtInfo.product ?? "", releaseTxtInfo.subProduct ?? "",
                            releaseTxtInfo.version ?? "", releaseTxtInfo.minVersionOS ?? "",
                            releaseTxtInfo.minVersionEOS ?? "", releaseTxtInfo.minVersionCTLS ?? "",
                            releaseTxtInfo.installType ?? "", releaseTxtInfo.signType ?? ""),
                            LogRoute.Log.LogLevel.Information);

                        // The matched preset's ExcludingComponentFlag is added to the parsed info
                        // before the short-installation test and the checker run, so both see it.
                        if (foundInstNode != null) {
                            XmlNodeCM excludingComponentFlagNode = XmlWithSchemaDocument.GetChildByName(foundInstNode, "ExcludingComponentFlag");
                            if (excludingComponentFlagNode != null) {
                                releaseTxtInfo.additionalParameters.Add("ExcludingComponentFlag", excludingComponentFlagNode.InnerText);
                            }
                        }

                        // On this path a short installation is always refused, leaving res Failed
                        // with a reason.
                        if (releaseTxtInfo.IsShortInstallation()) {
                            LogRoute.Log.Write(Messages.Get("VersionWithExcludedComponentsCuttedForbidden_BRAVADOR"), LogRoute.Log.LogLevel.Warning);
                            reasonFail = Messages.Get("VersionWithExcludedComponentsCuttedForbidden_BRAVADOR");
                        } else {
                            // The checker writes straight into the caller's reqOSVersions here.
                            // The fourth argument is false on this path and true in the preset
                            // scan.
                            res = SoftChecker.CheckSoftForTerminalHelper(releaseTxtInfo, terminalInfo, reqOSVersions,
                                false, _forbiddenVersions, out reasonFail, TerminalName, Document.SchemaVersion);

                            if (res != CheckSoftOSResult.Failed) {
                                // Only files split into parts go through extraction and get a
                                // block. A single-part file that passes the check returns its
                                // result with newInstallationBlock still null.
                                if (IsSoftFileContainsMultipleParts(installationFileName)) {
                                    bool isFullSplits;

                                    // Extracts the part to send into the temp folder and reports
                                    // through isFullSplits whether the split is full; an empty or
                                    // null path means there is nothing to send.
                                    var archivePath = ExtractPartFromSoftArchive(installationFileName, response,
                                        out isFullSplits, installationFileRootFolderPath);
                                    if (!string.IsNullOrEmpty(archivePath)) {
                                        var destSoftFilename =
                                            destFolderBase + Path.GetFileName(archivePath);

                                        if (File.Exists(archivePath)) {
                                            File.Copy(archivePath, destSoftFilename, true);
                                        }

                                        // The block points at the copy in the terminal folder.
                                        // path holds just the file name, and the size is cast to
                                        // int.
                                        newInstallationBlock = new BlockManifest {
                                            fileName = destSoftFilename,
                                            path = Path.GetFileName(destSoftFilename),
                                            type = Manifest.INSTALLATION_FILE,
                                            size = (int)new FileInfo(destSoftFilename).Length,
                                            checksum = CalculateChecksumForFile(destSoftFilename),
                                            configManagerVersion = Assembly.GetEntryAssembly().GetName().Version.ToString()
                                        };

                                        // A partial split adds the flag ReconnectAfterRestart=1 to
                                        // the block.
                                        if (!isFullSplits) {
                                            newInstallationBlock.additionalFlags.Add(new Pair<string, string>("ReconnectAfterRestart", "1"));
                                        }
                                    } else {
                                        // No part to send is turned into a failure with the
                                        // "update not required" reason. The previous installation
                                        // soft and flags for this terminal are removed from doc
                                        // and oldManifest.
                                        res = CheckSoftOSResult.Failed;
                                        reasonFail = Messages.Get("UpdateNotRequired_BRAVADOR");
                                        RemoveInstallationSoftAndFlags(doc, oldManifest,
                                            terminalNode, installationFileName, installationFileRootFolderPath);
                                    }
                                }
                            } // if (res != CheckSoftOSResult.Failed) {
                        }
                    }
                    else {
                        LogRoute.Log.Write(Messages.Get("ReleaseTxtFormatErrorOrAbsent_BRAVADOR"), LogRoute.Log.LogLevel.Warning);
                        reasonFail = Messages.Get("ReleaseTxtFormatErrorOrAbsent_BRAVADOR");
                    }
                } else {
                    // Scan state. bestVersion follows the best candidate overall;
                    // bestSubProductVersion becomes non-null once a candidate whose SubProduct
                    // equals the terminal's is chosen, and from then on only such candidates
                    // compete.
                    string bestVersion = null;
                    XmlNodeCM bestNode = null;
                    string bestSubProductVersion = null;
                    Dictionary<string, string> bestReqOSVersions = new Dictionary<string, string>();
                    ReleaseTxtInfo bestInfo = null;

                    foreach (XmlNodeCM installationNode in installationNodes) {
                        XmlNodeCM deviceModelsNode = XmlWithSchemaDocument.GetChildByName(installationNode, "DeviceModels");
                        XmlNodeCM productNode = XmlWithSchemaDocument.GetChildByName(installationNode, "Product");
                        XmlNodeCM subProductNode = XmlWithSchemaDocument.GetChildByName(installationNode, "SubProduct");
                        XmlNodeCM versionNode = XmlWithSchemaDocument.GetChildByName(installationNode, "Version");
                        XmlNodeCM minVersionOSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionOS");
                        XmlNodeCM minVersionEOSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionEOS");
                        XmlNodeCM minVersionCTLSNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionCTLS");
                        XmlNodeCM minVersionSchemaNode = XmlWithSchemaDocument.GetChildByName(installationNode, "MinVersionSchema");
                        XmlNodeCM installTypeNode = XmlWithSchemaDocument.GetChildByName(installationNode, "InstallType");
                        XmlNodeCM signTypeNode = XmlWithSchemaDocument.GetChildByName(installationNode, "SignType");
                        XmlNodeCM excludingComponentNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponent");
                        XmlNodeCM excludingComponentVersionNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponentVersion");
                        XmlNodeCM excludingComponentVersionNameNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponentVersionName");
                        XmlNodeCM excludingComponentFlagNode = XmlWithSchemaDocument.GetChildByName(installationNode, "ExcludingComponentFlag");

                        // Builds release info from the preset's child nodes, each null when
                        // absent. DeviceModels has semicolons replaced and trailing underscores
                        // trimmed, so "A;B;" becomes "A_B". MinVersion fields get the replacement
                        // without trimming.
                        ReleaseTxtInfo nodeInfo = new ReleaseTxtInfo {
                            product = productNode != null ? productNode.InnerText : null,
                            subProduct = subProductNode != null ? subProductNode.InnerText : null,
                            version = versionNode != null ? versionNode.InnerText : null,
                            deviceModel = deviceModelsNode != null ? deviceModelsNode.InnerText.Replace(';', '_').TrimEnd('_') : null,
                            minVersionOS = minVersionOSNode != null ? minVersionOSNode.InnerText.Replace(';', '_') : null,
                            minVersionEOS = minVersionEOSNode != null ? minVersionEOSNode.InnerText.Replace(';', '_') : null,
                            minVersionCTLS = minVersionCTLSNode != null ? minVersionCTLSNode.InnerText.Replace(';', '_') : null,
                            minVersionSchema = minVersionSchemaNode != null ? minVersionSchemaNode.InnerText : null,
                            installType = installTypeNode != null ? installTypeNode.InnerText : null,
                            signType = signTypeNode != null ? signTypeNode.InnerText : null,
                            excludingComponent = excludingComponentNode != null ? excludingComponentNode.InnerText : null,
                            excludingComponentVersion = excludingComponentVersionNode != null ? excludingComponentVersionNode.InnerText : null,
                            excludingComponentVersionName = excludingComponentVersionNameNode != null ? excludingComponentVersionNameNode.InnerText : null
                        };

                        if (excludingComponentFlagNode != null) {
                            nodeInfo.additionalParameters.Add("ExcludingComponentFlag", excludingComponentFlagNode.InnerText);
                        }

                        // A fresh dictionary per candidate ensures that only the winner's OS
                        // requirements reach the caller.
                        var nodeReqOSVersions = new Dictionary<string, string>();
                        // res and reasonFail are overwritten on every iteration, so after the loop
                        // reasonFail holds the last candidate's reason.
                        res = SoftChecker.CheckSoftForTerminalHelper(nodeInfo, terminalInfo, nodeReqOSVersions,
                            true, _forbiddenVersions, out reasonFail, TerminalName, Document.SchemaVersion);

                        if (res == CheckSoftOSResult.Success) {
                            // The first successful candidate always wins through bestInfo == null.
                            // A later one wins if CompareVersions returns a negative value against
                            // the current best. On equal versions, a short installation replaces a
                            // non-short one.
                            int compareResult = BRAVADORComparers.CompareVersions(bestVersion, nodeInfo.version, "Soft", false);
                            bool isBetter = compareResult < 0 || bestInfo == null ||
                                compareResult == 0 && !bestInfo.IsShortInstallation() && nodeInfo.IsShortInstallation();

                            // Terminal without a subproduct: plain best-version selection.
                            if (string.IsNullOrEmpty(terminalInfo.terminalSubProduct)) {
                                if (isBetter) {
                                    bestVersion = nodeInfo.version;
                                    bestNode = installationNode;
                                    bestReqOSVersions = nodeReqOSVersions;
                                    bestInfo = nodeInfo;
                                }
                            } else if (bestSubProductVersion == null && isBetter) {
                                bestVersion = nodeInfo.version;
                                bestNode = installationNode;
                                bestReqOSVersions = nodeReqOSVersions;
                                bestInfo = nodeInfo;

                                if (nodeInfo.subProduct != null &&
                                    string.Equals(terminalInfo.terminalSubProduct, nodeInfo.subProduct, StringComparison.OrdinalIgnoreCase)) {
                                    bestSubProductVersion = nodeInfo.version;
                                }
                            } else if (nodeInfo.subProduct != null &&
                                       string.Equals(terminalInfo.terminalSubProduct, nodeInfo.subProduct, StringComparison.OrdinalIgnoreCase)) {
                                // After the lock, only matching presets compete, and only against
                                // bestSubProductVersion. For terminal subproduct X and presets in
                                // order X 1.0, none 2.0, X 1.5: X 1.0 locks, 2.0 is skipped, and X
                                // 1.5 replaces X 1.0 if CompareVersions ranks it newer.
                                compareResult = BRAVADORComparers.CompareVersions(bestSubProductVersion, nodeInfo.version, "Soft", false);
                                isBetter = compareResult < 0 || bestInfo == null ||
                                    compareResult == 0 && !bestInfo.IsShortInstallation() && nodeInfo.IsShortInstallation();

                                if (isBetter) {
                                    bestSubProductVersion = nodeInfo.version;
                                    bestNode = installationNode;
                                    bestReqOSVersions = nodeReqOSVersions;
                                    bestInfo = nodeInfo;
                                }
                            }
                        }
                    }

                    // Without a winner, res keeps whatever the last candidate's check returned, or
                    // the initial Failed when there are no presets.
                    if (bestNode != null) {
                        foreach (KeyValuePair<string, string> osVersion in bestReqOSVersions) {
                            reqOSVersions.Add(osVersion.Key, osVersion.Value);
                        }

                        XmlNodeCM fileNameNode = XmlWithSchemaDocument.GetChildByName(bestNode, "FileName");
                        // Builds the block from the winner's FileName through the temp folder; a
                        // null block leaves the result Failed.
                        newInstallationBlock = GetBlockForInstallation(fileNameNode, installationFileRootFolderPath, true, response);
                        // Reset so the scan reports Success only after the package has actually
                        // been copied.
                        res = CheckSoftOSResult.Failed;
                        if (newInstallationBlock != null) {
                            string destSoftFilename = destFolderBase + Path.GetFileName(newInstallationBlock.fileName);
                            // Success is set only after the copy. If the source file is missing,
                            // res stays Failed and newInstallationBlock is cleared.
                            if (File.Exists(newInstallationBlock.fileName)) {
                                File.Copy(newInstallationBlock.fileName, destSoftFilename, true);
                                res = CheckSoftOSResult.Success;
                                // Repointed after the copy so the block names the file in the
                                // terminal folder, not the source.
                                newInstallationBlock.fileName = destSoftFilename;

                                string foundMessage = string.Format(Messages.Get("FoundInstallationSoft_BRAVADOR"),
                                    bestInfo.deviceModel ?? "", bestInfo.product ?? "", bestInfo.subProduct ?? "",
                                    bestInfo.version ?? "", bestInfo.minVersionOS ?? "",
                                    bestInfo.minVersionEOS ?? "", bestInfo.minVersionCTLS ?? "",
                                    bestInfo.installType ?? "", bestInfo.signType ?? "");
                                LogRoute.Log.Write(foundMessage, LogRoute.Log.LogLevel.Information);
                                // The same found-package text is logged and passed to
                                // FirePrintMessage.
                                FirePrintMessage(foundMessage);
                            } else {
                                newInstallationBlock = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Any exception is logged and swallowed. The result then becomes Failed with no
                // installation block, though reqOSVersions may already be partly set.
                LogRoute.Log.Write(ex);
                res = CheckSoftOSResult.Failed;
                newInstallationBlock = null;
            }
            finally {
                // Runs on every exit path, after res is final; an exception thrown by this delete
                // is not caught here and reaches the caller.
                Directory.Delete(installationFileRootFolderPath, true);
            }

            return res;
        }
    }
}
