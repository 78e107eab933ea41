/*
 * Builds manifest blocks for installation files, checks a terminal's device model against its
 * installed software, and stages installation files in a per-terminal folder. After an upload, it
 * reads the per-file results to decide whether the software was loaded, and writes the reported
 * software version and serial number back into the document. The instance methods share Document,
 * FolderName, TerminalName and FromServer from the publisher. The static helpers work only from a
 * DocumentProxy and a terminal id. Each helper gets its file names by mapping the
 * installed-software node text through OnNewFileNameForBlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.BelveLix.Models;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using UploadResults = Lanlara.PublishLibrary.Logger.UploadResults;
using Lanlara.PublishPlugIn;
using Lanlara.Xml;

namespace Lanlara.BelveLix
{
	public partial class BRAVADORPublisher2 : TLVFileGenerator
	{
		#region PublishMethods

		/// <summary>
		/// With no partFiles, one INSTALLATION_FILE block is made for newFileName, and only if it
		/// exists; otherwise one block is made per part. Each block goes into newManifest.Blocks
		/// and its path into otherFiles. The return value is the last block assigned, or null when
		/// nothing was created.
		/// </summary>
		private BlockManifest CreateNewBlockForInstallation(string newFileName, string[] partFiles, PublishInfo info, bool isEmptyZip,
			Dictionary<string, bool> isEmptyZipParts, Manifest newManifest, List<string> otherFiles, byte[] oldChecksum, int oldFileSize)
		{
			BlockManifest blockManifest = null;
			try
			{
				// Unsplit case: a missing newFileName adds nothing and leaves the result null.
				if (partFiles.Length == 0)
				{
					if (File.Exists(newFileName))
					{
						XmlSchemaElement infoNodeSchema = this.Document.GetSchemaElement(info.Node);

						// When the schema names attributes for the manifest, that list is passed
						// through GetNodeUINameByAttributeName2 against info.Node before
						// AddAdditionalAttributesForPublishFile applies it.
						string pubAttrNames = this.Document.GetSchemaAttributeInternal(infoNodeSchema, "Lanlara:PublishFileAddAttributeToManifest", null);
						if (!string.IsNullOrEmpty(pubAttrNames))
							pubAttrNames = XmlWithSchemaDocument.GetNodeUINameByAttributeName2(info.Node, infoNodeSchema, false, pubAttrNames, false);

						// The size is cast to int. recordSize falls back to 1 when the node has no
						// schema element or the attribute is absent. The version comes from the
						// entry assembly.
						blockManifest = new BlockManifest()
							{
								path = Path.GetFileName(newFileName),
								type = Manifest.INSTALLATION_FILE,
								size = (int) new FileInfo(newFileName).Length,
								recordSize = infoNodeSchema != null
									? XmlWithSchemaDocument.GetSchemaAttribute(infoNodeSchema, "Lanlara:RecordSize", 1)
									: 1,
								configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()
							};
						// Only the length is compared: an equal size reuses oldChecksum without
						// reading the file. Any difference, e.g. 4096 vs 4100 bytes, calls
						// CalculateChecksumForFile.
						blockManifest.checksum = blockManifest.size == oldFileSize ? oldChecksum : this.CalculateChecksumForFile(newFileName);
						AddAdditionalAttributesForPublishFile(pubAttrNames, blockManifest);

						// The DSVersion flag is added only when publishing from the server.
						if (FromServer)
						{
							blockManifest.additionalFlags.Add(new Pair<string, string>("DSVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()));
						}

						// version holds "True" for an empty archive and stays unset otherwise.
						if (isEmptyZip) blockManifest.version = true.ToString();

						newManifest.Blocks.Add(blockManifest);
						otherFiles.Add(newFileName);
					}
				}
				else
				{
					XmlSchemaElement infoNodeSchema = this.Document.GetSchemaElement(info.Node);

					string pubAttrNames = this.Document.GetSchemaAttributeInternal(infoNodeSchema, "Lanlara:PublishFileAddAttributeToManifest", null);
					if (!string.IsNullOrEmpty(pubAttrNames))
						pubAttrNames = XmlWithSchemaDocument.GetNodeUINameByAttributeName2(info.Node, infoNodeSchema, false, pubAttrNames, false);

					// Parts never reuse oldChecksum; each part is hashed and gets its own block.
					foreach (string partFile in partFiles)
					{
						blockManifest = new BlockManifest()
							{
								path = Path.GetFileName(partFile),
								type = Manifest.INSTALLATION_FILE,
								size = (int) new FileInfo(partFile).Length,
								recordSize = infoNodeSchema != null
									? XmlWithSchemaDocument.GetSchemaAttribute(infoNodeSchema, "Lanlara:RecordSize", 1)
									: 1,
								configManagerVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(),
								checksum = this.CalculateChecksumForFile(partFile)
							};
						AddAdditionalAttributesForPublishFile(pubAttrNames, blockManifest);

						if (FromServer)
						{
							blockManifest.additionalFlags.Add(new Pair<string, string>("DSVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()));
						}

						// Every part path must be a key in isEmptyZipParts. A missing key throws,
						// the catch logs it, and the parts after it are skipped.
						if (isEmptyZipParts[partFile]) blockManifest.version = isEmptyZipParts[partFile].ToString();

						newManifest.Blocks.Add(blockManifest);
						otherFiles.Add(partFile);
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are logged, not rethrown; blocks already added stay in newManifest.
				Log.Write(ex);
			}

			return blockManifest;
		}

		/// <summary>
		/// Returns false only when CheckModelHelper rates the response model against the
		/// release.txt device model as -1. Every other path, exceptions included, returns true.
		/// softBlockManifest is the old manifest block whose path matches the installed software
		/// file name, or null.
		/// </summary>
		private bool CheckModelInSoftForTerminal(Manifest response, Manifest oldManifest, XmlNodeCM terminalNode
		                                         , out BlockManifest softBlockManifest)
		{
			bool ok = true;
			softBlockManifest = null;

			try
			{
				PluginParametersInfo pluginParameters = new PluginParametersInfo();
				// The plugin parameters parsed from the terminal schema supply the path to the
				// installed-software name node.
				BRAVADORHelpers.ParsePluginParameters(Document.GetSchemaElement(terminalNode), pluginParameters);
				var model = BRAVADORHelpers.GetModel(response);

				if (!string.IsNullOrEmpty(model))
				{
					Log.Write(string.Format(Messages.Get("TerminalSoftModel_BRAVADOR"), model), Log.LogLevel.Warning);
				}

				XmlNodeCM softNodeSend = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToInstalledSoftName);
				if (softNodeSend != null)
				{
					string name = Path.GetFileName(softNodeSend.InnerText);
					// The name is mapped with NewFileNameForBlock so it matches the paths stored
					// in manifest blocks.
					name = TLVFileGenerator.OnNewFileNameForBlock(name, softNodeSend, Document.GetSchemaElement(softNodeSend), Document.Schema, NewFileNameForBlock);

					softBlockManifest = oldManifest.FindBlockByPath(name);
					// release.txt is read only when the old manifest has this block and the
					// response carried a model.
					if (softBlockManifest != null && !string.IsNullOrEmpty(model))
					{
						// release.txt is unpacked into a per-terminal temp folder, which is
						// deleted as soon as parsing has filled releaseTxtInfo.
						string folder = Util.GetTempFolder(@"Soft\" + TerminalName, false);
						ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();
						releaseTxtInfo.ParseReleaseTxt(softNodeSend, Document, softNodeSend.InnerText, folder);
						Directory.Delete(folder, true);
						if (!string.IsNullOrEmpty(releaseTxtInfo.deviceModel))
						{
							int checkValue = Helpers.BRAVADORComparers.CheckModelHelper(model, releaseTxtInfo.deviceModel);
							// Only -1 counts as a mismatch; other return values let the model
							// pass.
							if (checkValue == -1)
							{
								ok = false;
								Log.Write(string.Format(Messages.Get("ModelInReleaseTxt_BRAVADOR"), releaseTxtInfo.deviceModel), Log.LogLevel.Warning);
							}
						}
					}
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}

			return ok;
		}

		/// <summary>
		/// info.Compress is a comma list. With two or more entries, copying happens only when the
		/// second entry equals publishedFileName, ignoring case: "zip,SOFT.BIN" matches "soft.bin".
		/// With fewer entries, copying always happens. hasFile turns false only when no source is
		/// found.
		/// </summary>
		private bool CopyInstallationFileIntoNewFolder(string publishedFileName, PublishInfo info, string newFileName, FTPWrapper ftpWrapper, string[] partFiles, bool storeOnDisk)
		{
			bool hasFile = false;

			try
			{
				bool copyPublishedFileInFTP = false;

				string[] compressAttrs = info.Compress != null ? info.Compress.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries) : null;
				if (compressAttrs != null && compressAttrs.Length > 1)
				{
					if (compressAttrs[1].Equals(publishedFileName, StringComparison.InvariantCultureIgnoreCase)) copyPublishedFileInFTP = true;
				}
				else
				{
					copyPublishedFileInFTP = true;
				}

				if (copyPublishedFileInFTP)
				{
					// FolderName is concatenated directly, so it must already end with a
					// separator.
					string newFolder = this.FolderName + Util.EscapeFileName(this.TerminalName) + @"\";
					hasFile = true;
					// The old file and its old parts are removed first so that parts from an
					// earlier publish do not remain next to the new ones.
					File.Delete(newFileName);
					string[] oldFiles = BRAVADORPublisher2.GetPartFiles(newFolder, newFileName);
					foreach (string partFile in oldFiles)
					{
						File.Delete(partFile);
					}

					// With FTP storage, and unless storeOnDisk is set, the FTP name is derived
					// through OnNewFileNameForBlock when info.Node is set. The other branch
					// downloads publishedFileName unchanged.
					if (ConfigMaster.Automation.Settings.Storage == ConfigMaster.Automation.Settings.StorageType.FTP && !storeOnDisk)
					{
						string nameInFTP = info.Node != null
							               ? TLVFileGenerator.OnNewFileNameForBlock(publishedFileName, info.Node, info.NodeSchema, Document.Schema, NewFileNameForBlock)
							               : Path.GetFileName(publishedFileName);
						if (PublishPluginSettings.ConfigPublishFolderFTPFlag && ftpWrapper != null)
						{
							Log.Write("%FTPDownloadFile_PubPlugin%", new[] { nameInFTP }, Log.LogLevel.Info);
							FtpStatusCode statusCode;
							if (!ftpWrapper.DownloadFile(nameInFTP, newFileName, out statusCode))
							{
								// A download failure is reported with the FTP name and status
								// code.
								MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin", nameInFTP, statusCode);
							}
						}
						else if (partFiles.Length > 0)
						{
							foreach (string partFile in partFiles)
							{
								// Parts keep their own names in newFolder and overwrite existing
								// files; newFileName itself is not written in this case.
								string partFileNew = newFolder + Path.GetFileName(partFile);
								File.Copy(partFile, partFileNew, true);
							}
						}
						else if (File.Exists(publishedFileName))
						{
							File.Copy(publishedFileName, newFileName, true);
						}
						else
							hasFile = false;
					}
					else
					{
						if (PublishPluginSettings.ConfigPublishFolderFTPFlag && (ftpWrapper != null))
						{
							Log.Write("%FTPDownloadFile_PubPlugin%", new[] { publishedFileName }, Log.LogLevel.Info);
							FtpStatusCode statusCode;
							if (!ftpWrapper.DownloadFile(publishedFileName, newFileName, out statusCode))
							{
								MessagesGUI.ThrowMessage("FTPDownloadFileError_PubPlugin", publishedFileName, statusCode);
							}
						}
						else if (partFiles.Length > 0)
						{
							foreach (string partFile in partFiles)
							{
								string partFileNew = newFolder + Path.GetFileName(partFile);
								File.Copy(partFile, partFileNew, true);
							}
						}
						else if (File.Exists(publishedFileName))
						{
							File.Copy(publishedFileName, newFileName, true);
						}
						else
							hasFile = false;
					}

					// SetAttributes replaces every attribute with Archive, which clears ReadOnly
					// on the copied file.
					if (File.Exists(newFileName)) File.SetAttributes(newFileName, FileAttributes.Archive);
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}

			return hasFile;
		}
		#endregion

		#region SoftInfo in Terminal

		/// <summary>
		/// The check runs in stages, each only if the previous one failed. First, the exact
		/// software file name must have a result equal to the localized "Successful" text. Next,
		/// any numbered part that is the last soft part counts. Then "&lt;name&gt;_…" files count
		/// only if all of them succeeded. Last, preset files set only autoSoftwareFilesLoaded,
		/// never the return value. Empty results return false.
		/// </summary>
		private static bool IsSoftwareFilesLoaded(DocumentProxy doc, string terminalId, UploadResults results, out bool autoSoftwareFilesLoaded)
		{
			autoSoftwareFilesLoaded = false;
			if (results.Count == 0) return false;
			bool isLoaded = false;
			try
			{
				string name = GetSoftwareFileName(doc, terminalId);
				foreach (var filePath in results.Keys)
				{
					string fileName = Path.GetFileName(filePath);
					if ((fileName != null) && fileName.Equals(name, StringComparison.InvariantCultureIgnoreCase) &&
						(results[filePath].Result == Messages.Get("Successful")))
					{
						isLoaded = true;
						break;
					}
				}
				if (!isLoaded)
				{
					if (name != null)
					{
						foreach (var filePath in results.Keys)
						{
							string fileName = Path.GetFileName(filePath);
							if (fileName != null)
							{
								// The number is the text before the first dot: "3.bin" gives 3,
								// and parts numbered 1 or less are ignored.
								int pointInd = fileName.IndexOf('.');
								string partNum = (pointInd != -1) ? fileName.Substring(0, pointInd) : null;
								int number;
								if (Int32.TryParse(partNum, out number) && (number > 1) && (IsFileNameIsLastSoftPart(fileName, doc, terminalId)) &&
									(results[filePath].Result == Messages.Get("Successful")))
								{
									isLoaded = true;
								}
							}
						}
						if (!isLoaded) {
							string ext = Path.GetExtension(name);
							// For "soft.zip", begName is "soft_" and ext is ".zip", so
							// "soft_02.zip" matches.
							string begName = String.Format("{0}_", Path.GetFileNameWithoutExtension(name));
							foreach (string filePath in results.Keys) {
								string fileName = Path.GetFileName(filePath);
								// Every matching file must have succeeded. The first failure ends
								// the loop with false even after earlier successes, and with no
								// matches the result stays false.
								if (fileName != null && fileName.StartsWith(begName) && fileName.EndsWith(ext))
								{
									if (results[filePath].Result == Messages.Get("Successful")) {
										isLoaded = true;
									}
									else {
										isLoaded = false;
										break;
									}
								}
							}
						
						}
					}
					if (!isLoaded)
					{ //проверим, погружен ли файл из предустановки
						List<string> softNames = GetSoftwareFileNames(doc);
						foreach (var filePath in results.Keys)
						{
							string fileName = Path.GetFileName(filePath);
							foreach (var softName in softNames)
							{
								if ((fileName != null) && fileName.Equals(softName, StringComparison.InvariantCultureIgnoreCase) &&
									(results[filePath].Result == Messages.Get("Successful")))
								{
									// A successful preset file marks an automatic load; the inner
									// break and the check below end both loops at the first hit.
									autoSoftwareFilesLoaded = true;
									break;
								}
							}
							if (autoSoftwareFilesLoaded) break;
						}
					}
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}
			return isLoaded;
		}

		/// <summary>
		/// Returns the mapped installed-software file name, or null when the terminal or node is
		/// missing or an exception is logged. A null callback is passed to OnNewFileNameForBlock
		/// because no publisher instance exists here.
		/// </summary>
		private static string GetSoftwareFileName(DocumentProxy doc, string terminalId)
		{
			try
			{
				XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
				if (terminalNode != null)
				{
					PluginParametersInfo pluginParameters = new PluginParametersInfo();
					BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalNode), pluginParameters);
					XmlNodeCM softNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToInstalledSoftName, false);
					if (softNode != null)
					{
						string name = Path.GetFileName(softNode.InnerText);
						name = TLVFileGenerator.OnNewFileNameForBlock(name, softNode, doc.GetSchemaElement(softNode), doc.Schema, null);
						return name;
					}
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}
			return null;

		}

		/// <summary>
		/// The first entry pairs 0 with the main file name. The parts unpacked from the software
		/// archive follow with their numbers. The temp folder is removed only when no parts were
		/// found, so it stays when parts exist. A missing terminal yields an empty list.
		/// </summary>
		private static List<Pair<int, string>> GetSoftwarePartsFileNames(DocumentProxy doc, string terminalId)
		{
			List<Pair<int, string>> files = new List<Pair<int, string>>();
			try
			{
				XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
				if (terminalNode != null)
				{
					PluginParametersInfo pluginParameters = new PluginParametersInfo();
					BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalNode), pluginParameters);
					XmlNodeCM softNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToInstalledSoftName, false);
					if (softNode != null)
					{
						string name = Path.GetFileName(softNode.InnerText);
						name = TLVFileGenerator.OnNewFileNameForBlock(name, softNode, doc.GetSchemaElement(softNode), doc.Schema, null);
						files.Add(new Pair<int, string>(0, name));
						string folder = Util.GetTempFolder(@"Soft\" + terminalId, false);
						var partNames = GetPartNamesFromSoftArchive(softNode, doc, folder);
						foreach (Pair<int, string> partName in partNames)
						{
							name = Path.GetFileName(partName.Second);
							files.Add(new Pair<int, string>(partName.First, name));
						}
						if (partNames.Count == 0) Directory.Delete(folder, true);
					}
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc);
			}
			return files;
		}

		private static UniqueList<string> GetSoftwareFileNames(DocumentProxy doc)
		{
			UniqueList<string> names = new UniqueList<string>();
			// Every Installation under the common installation preset is read; nodes without
			// FileName are skipped.
			List<XmlNodeCM> instNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(doc.Xml, "UNIPOS.Common\\InstallationPreset\\Installation");
			foreach (var instNode in instNodes)
			{
				XmlNodeCM fileNameNode = XmlWithSchemaDocument.GetChildByName(instNode, "FileName");
				if (fileNameNode != null)
				{
					string name = Path.GetFileName(fileNameNode.InnerText);
					name = TLVFileGenerator.OnNewFileNameForBlock(name, fileNameNode, doc.GetSchemaElement(fileNameNode), doc.Schema, null);
					// A null mapped name is left out of the list.
					if (name != null) names.Add(name);
				}
			}
			return names;
		}

		/// <summary>
		/// A missing version node is created when the schema allows it, even if
		/// results.SoftwareVersion is null. The return value is true only when the text was
		/// changed.
		/// </summary>
		private static bool SetSoftwareVersion(DocumentProxy doc, XmlNodeCM terminalNode, UploadResults results)
		{
			bool isChanged = false;
			PluginParametersInfo pluginParameters = new PluginParametersInfo();
			BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalNode), pluginParameters);
			XmlNodeCM swNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToSoftwareVersion);
			if (swNode == null)
			{
				XmlSchemaElement schemaElem = XmlWithSchemaDocument.GetSchemaChild(doc.GetSchemaElement(terminalNode), pluginParameters.pathToSoftwareVersion);
				if (schemaElem != null)
				{
					XmlNodeCM parentNode = terminalNode;
					// A path like "Info/Version" is split on either slash, and
					// CreateIntermediateNodesEx's result becomes the parent of the new node.
					if (pluginParameters.pathToSoftwareVersion.Contains("/") || pluginParameters.pathToSoftwareVersion.Contains(@"\"))
					{
						parentNode = doc.CreateIntermediateNodesEx(terminalNode, pluginParameters.pathToSoftwareVersion.Split(new char[] { '\\', '/' }));
					}

					swNode = doc.CreateDefaultXmlNode(schemaElem);
					parentNode.AppendChild(swNode);
				}
			}
			// The value is written only when a version was reported and it differs from the
			// current text.
			if ((swNode != null) && (results.SoftwareVersion != null) && (swNode.InnerText != results.SoftwareVersion))
			{
				string mess = String.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"), swNode.Name, swNode.InnerText, results.SoftwareVersion);
				Log.Write(mess, Log.LogLevel.Warning);
				
				// Writes from a worker thread go through the tree control's Invoke, which waits
				// for the UI thread to run the change.
				if ((TerminalLoading.Plugin != null) && TerminalLoading.Plugin.Tree.InvokeRequired)
				{
					TerminalLoading.Plugin.Tree.Invoke(new MethodInvoker(() => doc.SetInnerText(swNode, results.SoftwareVersion, false, false)));
				}
				else
				{
					doc.SetInnerText(swNode, results.SoftwareVersion, false, false);
				}
				isChanged = true;
			}
			return isChanged;
		}

		/// <summary>
		/// When the reported serial differs from SerialNo, InventoryNo is cleared first (if
		/// present), then SerialNo is set. Example: "A1" against a reported "B2" gives an empty
		/// InventoryNo, SerialNo "B2", and true. A missing SerialNo or a null serial changes
		/// nothing.
		/// </summary>
		private static bool SetSerialNumber(DocumentProxy doc, XmlNodeCM terminalNode, UploadResults results)
		{
			bool isChanged = false;
			XmlNodeCM snNode = XmlWithSchemaDocument.GetNode(terminalNode, "SerialNo");
			if ((snNode != null) && (results.SerialNumber != null))
			{
				XmlNodeCM invNode = XmlWithSchemaDocument.GetNode(terminalNode, "InventoryNo");
				if ((invNode != null) && (snNode.InnerText != results.SerialNumber))
				{
					// The log shows the inventory number being replaced by an empty value.
					string mess = String.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"), invNode.Name, invNode.InnerText, "");
					Log.Write(mess, Log.LogLevel.Warning);
					if ((TerminalLoading.Plugin != null) && TerminalLoading.Plugin.Tree.InvokeRequired)
					{
						TerminalLoading.Plugin.Tree.Invoke(new MethodInvoker(() => doc.SetInnerText(invNode, "", false, false)));
					}
					else
					{
						doc.SetInnerText(invNode, "", false, false);
					}
					isChanged = true;
				}
				if (snNode.InnerText != results.SerialNumber)
				{
					string mess = String.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"), snNode.Name, snNode.InnerText, results.SerialNumber);
					Log.Write(mess, Log.LogLevel.Warning);
					if ((TerminalLoading.Plugin != null) && TerminalLoading.Plugin.Tree.InvokeRequired)
					{
						TerminalLoading.Plugin.Tree.Invoke(new MethodInvoker(() => doc.SetInnerText(snNode, results.SerialNumber, false, false)));
					}
					else
					{
						doc.SetInnerText(snNode, results.SerialNumber, false, false);
					}
					isChanged = true;
				}
			}
			return isChanged;
		}

		#endregion
	}
}
