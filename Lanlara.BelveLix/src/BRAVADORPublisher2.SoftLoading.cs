/*
 * Decides which terminal software package and OS archives go into a terminal's new manifest, and
 * splits archives made of numbered parts so that one part not yet on the terminal is published at
 * a time. MakeSoftForLoading finds the previously published software block and asks
 * SearchSoftForTerminal for a new one. It moves blocks between the old and new manifests and
 * appends "F:1/<path>" lines to vpManifest. When OS installation is on, it checks the versions in
 * softVersionDictionary against minimum versions read from release.txt inside the OS archives.
 * SplitSoftForTerminal and both ExtractPartFromSoftArchive overloads share one part-selection
 * rule: take the first part whose files are not all present, with matching checksums, in the
 * terminal's response manifest. MakeSoftForLoading logs and rethrows exceptions, while the
 * splitting helpers log them and return null or what they gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
using Lanlara.BelveLix.Checkers;
using Lanlara.BelveLix.Helpers;
using Lanlara.BelveLix.Models;
using Lanlara.BelveLix.Versions;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Reflection;
using System.Text;

namespace Lanlara.BelveLix
{
	public partial class BRAVADORPublisher2 : TLVFileGenerator
	{
		/// <summary>
		/// Проверка ПО для загрузки.
		/// </summary>
		/// <param name="manifestResponse">Манифест (ответ от ПОС).</param>
		/// <param name="terminalInfo">Информация о терминале.</param>
		/// <param name="oldManifest">Предыдущий манифест.</param>
		/// <param name="newManifest">Новый манифест.</param>
		/// <param name="installOSFlag">Нужно ли раскладывать ОС.</param>
		/// <param name="vpManifest">Манифест для скринкаста.</param>
		/// <param name="terminalNode">Узел терминала.</param>
		/// <param name="doc">Публикуемый документ.</param>
		private BlockManifest MakeSoftForLoading(Manifest manifestResponse, TerminalInfo terminalInfo, Manifest oldManifest, Manifest newManifest, bool installOSFlag, ref string vpManifest, XmlNodeCM terminalNode, DocumentProxy doc)
		{
			try
			{
				Log.Write((string.Format(Lanlara.Xml.Messages.Get("PreparingSoftForLoading_BelveLix"), TerminalName)), Log.LogLevel.Normal);
				BlockManifest newSoftBlock;
				// The SmartOSLoading schema flag gates two things below: relisting OS blocks
				// already on the terminal, and the whole OS version check.
				bool smartOSLoading = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(Document.Schema, "SmartOSLoading");
				Dictionary<string, string> softVersionDictionary = new Dictionary<string, string>();
				List<Pair<int, string>> partFiles = GetSoftwarePartsFileNames(Document, TerminalName);
				string softPath = null;
				BlockManifest oldSoftBlock = null;
				string[] softUpdatePartFileNames = null;
				// Published files for this terminal sit under FolderName plus the escaped terminal
				// name, and each candidate part name is resolved there.
				string fileNameBegin = FolderName + Lanlara.Xml.Util.EscapeFileName(TerminalName) + @"\";
				if (partFiles.Count > 0)
				{
					// The search stops at the first part that yields a previously published block.
					// softPath keeps the last path tried, so it points at the last candidate when
					// nothing is found, and stays null when no parts are configured.
					foreach (Pair<int, string> partFileName in partFiles)
					{
						softPath = fileNameBegin + partFileName.Second;
						// When GetPartFiles returns no update files, the part itself is looked up
						// by file name. newManifest is searched first, so a block already placed
						// there during this publication wins over the old one.
						softUpdatePartFileNames = GetPartFiles(fileNameBegin, partFileName.Second);
						if (softUpdatePartFileNames.Length == 0)
						{
							oldSoftBlock = newManifest.FindBlockByPathFileNameOnly(partFileName.Second) ?? oldManifest.FindBlockByPathFileNameOnly(partFileName.Second);
						}
						else
						{
							foreach (string updPartFile in softUpdatePartFileNames)
							{
								ReleaseTxtInfo releaseTxt = new ReleaseTxtInfo();
								// Only an update file whose release.txt data parses is used. The
								// first such file sets both oldSoftBlock and softPath and ends the
								// inner loop.
								if (releaseTxt.ParseReleaseTxt(updPartFile))
								{
									oldSoftBlock = newManifest.FindBlockByPathFileNameOnly(Path.GetFileName(updPartFile)) ?? oldManifest.FindBlockByPathFileNameOnly(Path.GetFileName(updPartFile));
									softPath = fileNameBegin + Path.GetFileName(updPartFile);
									break;
								}
							}
						}
						// oldSoftBlock is assigned only inside this loop. Later branches that read
						// softUpdatePartFileNames.Length whenever oldSoftBlock is non-null depend
						// on the array having been set here alongside it.
						if (oldSoftBlock != null) break;
					}
				}
			
				string reasonFail;
				// The code below looks up the keys of softVersionDictionary among the OS product
				// names and compares its values with minimum versions. A non-empty dictionary is
				// what triggers the OS checks.
				SoftChecker.CheckSoftOSResult result = SearchSoftForTerminal(manifestResponse, terminalInfo, softPath, out newSoftBlock, softVersionDictionary, out reasonFail, terminalNode, doc, oldManifest);
				if (result != SoftChecker.CheckSoftOSResult.Failed)
				{
					List<BlockManifest> OSInOldManifest = new List<BlockManifest>();
					string osFileName = GetOSFileName(Document, TerminalName);
					foreach (BlockManifest oldBlock in oldManifest.Blocks)
					{
						// A block counts as OS either by type OSAutoFile or by a path ending,
						// case-insensitively, with the configured OS file name. A null OS file
						// name leaves only the type test.
						if (oldBlock.type == (int)BlockManifest.BlockType.OSAutoFile || (osFileName != null && oldBlock.path.EndsWith(osFileName, StringComparison.OrdinalIgnoreCase)))
						{
							OSInOldManifest.Add(oldBlock);
						}
					}
					if (installOSFlag)
					{
						// With smart loading on, no versions to check and vpManifest still empty,
						// the OS blocks already on the terminal are listed first. Each line has
						// the form "F:1/<path>" followed by CRLF.
						if (smartOSLoading && softVersionDictionary.Count == 0 && OSInOldManifest.Count > 0 && string.IsNullOrEmpty(vpManifest))
						{
							foreach (var oldBlock in OSInOldManifest)
							{
								vpManifest += string.Format("F:1/{0}\r\n", oldBlock.path);
							}
						}
					}
					// Of the four combinations of new and old block, having neither appends
					// nothing to vpManifest.
					if (newSoftBlock != null && oldSoftBlock == null) // Добавляем ПО, если на терминале никогда не было этого ПО
					{
						RemoveOldSoftBlockFromManifests(oldManifest, newManifest);
						newManifest.Blocks.Add(newSoftBlock);
						vpManifest += string.Format("F:1/{0}\r\n", newSoftBlock.path);
					}
					else if (newSoftBlock == null && oldSoftBlock != null) // Ничего не делаем: ПО на терминале уже есть
					{
						vpManifest += string.Format("F:1/{0}\r\n", oldSoftBlock.path);
					}
					else if (newSoftBlock != null) // Обновляем ПО
					{
						// On update the new block is added and the previous block is removed from
						// both manifests, so only the new path is listed.
						newManifest.Blocks.Add(newSoftBlock);
						RemoveBlockFromManifests(oldManifest, newManifest, oldSoftBlock);
						vpManifest += string.Format("F:1/{0}\r\n", newSoftBlock.path);
					}

					if (installOSFlag && softVersionDictionary.Count > 0 && smartOSLoading != false)
					{
						List<BlockManifest> OSInNewManifest = new List<BlockManifest>();
						string osFileName2 = GetOSFileName(Document, TerminalName);
						foreach (BlockManifest newBlock in newManifest.Blocks)
						{
							if (newBlock.type == (int)BlockManifest.BlockType.OSAutoFile || (osFileName2 != null && newBlock.path.EndsWith(osFileName2, StringComparison.OrdinalIgnoreCase)))
							{
								OSInNewManifest.Add(newBlock);
							}
						}
						// Every available product starts with null release info. A product still
						// null afterwards had no release.txt and is skipped in the version check.
						Dictionary<string, ReleaseTxtInfo> OSVersionsInArchives = ProductNames.GetAvailableProducts().ToDictionary(product => product, product => (ReleaseTxtInfo)null);
						bool needToReboot = false;
						if (OSInNewManifest.Count == 0)
						{
							// MakeArchiveForOSLoading receives the still empty OSInNewManifest
							// list and may set needToReboot. The OSInNewManifest.Count test
							// further down runs after this call.
							MakeArchiveForOSLoading(terminalInfo, oldManifest, newManifest, OSInNewManifest, ref vpManifest, out needToReboot, OSVersionsInArchives);
						}
						else
						{
							string OSTempFolder = Lanlara.Xml.Util.GetTempFolder(@"OSes\" + TerminalName, false);
							foreach (var oldBlock in OSInNewManifest)
							{
								// Each OS archive is read in place and nothing is extracted to
								// disk. Only entries whose name ends with release.txt are parsed.
								using (ZipFile zip = new ZipFile(oldBlock.fileName))
								{
									for (int i = 0; i < zip.Count; ++i)
									{
										ZipEntry entry = zip[i];
										if (entry.IsFile && entry.CanDecompress)
										{
											string entryFileName = OSTempFolder + entry.Name;
											if (entryFileName.EndsWith("release.txt", StringComparison.OrdinalIgnoreCase))
											{
												StringBuilder tempStrBuilder = new StringBuilder();
												using (BinaryReader br = new BinaryReader(zip.GetInputStream(entry)))
												{
													using (StringWriter strWriter = new StringWriter(tempStrBuilder))
													{
														// The whole entry is read using its declared size
														// and decoded as ASCII before parsing.
														strWriter.Write(System.Text.Encoding.ASCII.GetString(br.ReadBytes((int)entry.Size)));
													}
												}
												ReleaseTxtInfo releaseTxtInfo = new ReleaseTxtInfo();
												ReleaseTxtInfo.ParseReleaseTxtString(tempStrBuilder.ToString(), releaseTxtInfo);
												// Products outside GetAvailableProducts are ignored,
												// so the dictionary keeps its fixed key set. When
												// several archives carry the same product, the last
												// one read wins.
												if (!string.IsNullOrEmpty(releaseTxtInfo.product) && OSVersionsInArchives.ContainsKey(releaseTxtInfo.product))
												{
													OSVersionsInArchives[releaseTxtInfo.product] = releaseTxtInfo;
												}
											}
										}
									}
								}
							}
						}

						// В OSInNewManifest могут быть по 2, 3, 4 файла ОС (EOS, OS, OS_CTLS, CTLS).
						// Если версия ОС < 2В.( то может приходить 2 файла, т.к. сначала разархивируется EOS, потом OS.
						// Если <version> >= 2B., то придёт 1 файл, где в один файл будут zip-архивы с одной или двумя ОС.
						if (OSInNewManifest.Count > 0)
						{
							// correctOS turns false at the first product whose minimum is not met,
							// and the loop stops there. Products accepted before that point stay
							// in osToSearch.
							bool correctOS = true;

							string model = BRAVADORHelpers.GetModel(manifestResponse);
							HashSet<string> osToSearch = new HashSet<string>();
							foreach (KeyValuePair<string, ReleaseTxtInfo> osOnBRAVADOR in OSVersionsInArchives)
							{
								if (softVersionDictionary.ContainsKey(osOnBRAVADOR.Key) && osOnBRAVADOR.Value != null)
								{
									// deviceModelIndex picks which underscore-separated minimum
									// applies to this terminal's model. For example, a minimum
									// string "2.1_3.0" with index 1 gives "3.0", while index 2
									// runs past the list and fails the check.
									int deviceModelIndex = BRAVADORComparers.CheckModelHelper(model, osOnBRAVADOR.Value.deviceModel);
									if (osOnBRAVADOR.Key == "OS")
									{
										// Если минимальная версия не задана, подходит любая версия ОС.
										if (!string.IsNullOrEmpty(osOnBRAVADOR.Value.minVersionOS))
										{
											string[] minVersions = osOnBRAVADOR.Value.minVersionOS.Split('_');
											if (deviceModelIndex >= minVersions.Length || !BRAVADORComparers.CompareVersions(softVersionDictionary[osOnBRAVADOR.Key], minVersions[deviceModelIndex], true, "OS"))
											{
												correctOS = false;
												break;
											}
										}
									}
									else if (osOnBRAVADOR.Key == "EOS")
									{
										// Если минимальная версия не задана, подходит любая версия ЕОС.
										if (!string.IsNullOrEmpty(osOnBRAVADOR.Value.minVersionEOS))
										{
											string[] minVersions = osOnBRAVADOR.Value.minVersionEOS.Split('_');
											if (deviceModelIndex >= minVersions.Length || !BRAVADORComparers.CompareVersions(softVersionDictionary[osOnBRAVADOR.Key], minVersions[deviceModelIndex], true, "EOS"))
											{
												correctOS = false;
												break;
											}
										}
									}
									else if (osOnBRAVADOR.Key == "CTLS")
									{
										if (!string.IsNullOrEmpty(osOnBRAVADOR.Value.minVersionCTLS))
										{
											string[] minVersions = osOnBRAVADOR.Value.minVersionCTLS.Split('_');
											// Unlike OS and EOS, the CTLS comparison passes an
											// extra true argument to CompareVersions.
											if (deviceModelIndex >= minVersions.Length || !BRAVADORComparers.CompareVersions(softVersionDictionary[osOnBRAVADOR.Key], minVersions[deviceModelIndex], true, "CTLS", true))
											{
												correctOS = false;
												break;
											}
										}
									}
									// Products other than OS, EOS and CTLS reach this point
									// without any minimum check. They are accepted whenever they
									// have release info and appear in softVersionDictionary.
									if (correctOS)
									{
										osToSearch.Add(osOnBRAVADOR.Key);
									}
								}
							}
							if (correctOS)
							{
								bool correctVersionWasFound = true;
								foreach (KeyValuePair<string, string> soft in softVersionDictionary)
								{
									// Every non-null, non-zero version in softVersionDictionary
									// must belong to an accepted product. For example, OS with a
									// real version and CTLS with a zero version pass when
									// osToSearch holds only OS.
									if (soft.Value != null && !VersionBase.IsZeroVersion(soft.Value) && !osToSearch.Contains(soft.Key))
									{
										correctVersionWasFound = false;
										break;
									}
								}
								if (correctVersionWasFound)
								{
									Log.Write(string.Format(Lanlara.Xml.Messages.Get("CorrectOS_BRAVADOR"), "", TerminalName), Log.LogLevel.Normal);
								}
								else
								{
									// A FailedMinVersion result makes the terminal reconnect after
									// restart, even though the software is withdrawn.
									if (result == SoftChecker.CheckSoftOSResult.FailedMinVersion)
									{
										needToReboot = true;
									}
									// The software block and every update-part block are dropped
									// from both manifests. Each part is looked up by file name in
									// each manifest separately, so this time the terminal receives
									// only the OS blocks.
									RemoveBlockFromManifests(oldManifest, newManifest, oldSoftBlock);
									if (softUpdatePartFileNames != null && softUpdatePartFileNames.Length > 0)
									{
										foreach (string f in softUpdatePartFileNames)
										{
											BlockManifest partBlock = newManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
											if (partBlock != null)
											{
												RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
											}
											partBlock = oldManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
											if (partBlock != null)
											{
												RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
											}
										}
									}
									// reasonFail from SearchSoftForTerminal is kept. The generic
									// upgrade-OS text is used only when it is empty.
									if (string.IsNullOrEmpty(reasonFail))
									{
										reasonFail = string.Format(Lanlara.Xml.Messages.Get("UpgradeOSRequired_BRAVADOR"), "");
									}
									string message = (string.Format(Lanlara.Xml.Messages.Get("WrongSoftModelForTerminal_BRAVADOR"), TerminalName, reasonFail));
									Log.Write(message, Log.LogLevel.Normal);
									FirePrintMessage(message);
								}
								// OS blocks are added whether or not the software check passed.
								// Any block whose path newManifest already holds is skipped, so
								// blocks taken from newManifest itself are not duplicated.
								foreach (BlockManifest osBlock in OSInNewManifest)
								{
									if (newManifest.FindBlockByPath(osBlock.path) == null)
									{
										newManifest.Blocks.Add(osBlock);
									}
								}
								if (needToReboot)
								{
									// The reconnect flag is placed on the first block of the new
									// manifest, not on a specific OS block.
									newManifest.Blocks[0].additionalFlags.Add(new Pair<string, string>("ReconnectAfterRestart", "1"));
								}
							}
							else
							{
								// When no suitable OS exists, the new software block is withdrawn
								// from newManifest and null is returned, so the caller sees
								// nothing to load.
								if (newSoftBlock != null)
								{
									string message = (string.Format(Lanlara.Xml.Messages.Get("WrongOSForTerminal_BRAVADOR"), TerminalName, Lanlara.Xml.Messages.Get("NeededOSNotFound_BRAVADOR")));
									Log.Write(message, Log.LogLevel.Normal);
									FirePrintMessage(message);
									newManifest.Blocks.Remove(newSoftBlock);
									newSoftBlock = null;
								}
								if (oldSoftBlock != null)
								{
									RemoveBlockFromManifests(oldManifest, newManifest, oldSoftBlock);
									if (softUpdatePartFileNames.Length > 0)
									{
										foreach (string f in softUpdatePartFileNames)
										{
											BlockManifest partBlock = newManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
											if (partBlock != null)
											{
												RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
											}
											partBlock = oldManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
											if (partBlock != null)
											{
												RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
											}
										}
									}
									string message = (string.Format(Lanlara.Xml.Messages.Get("WrongSoftModelForTerminal_BRAVADOR"), TerminalName, Lanlara.Xml.Messages.Get("NeededOSNotFound_BRAVADOR")));
									Log.Write(message, Log.LogLevel.Normal);
									FirePrintMessage(message);
								}
							}
						}
						else
						{
							// No OS archive is available at all, and this case is handled exactly
							// like a failed version check.
							if (newSoftBlock != null)
							{
								string message = (string.Format(Lanlara.Xml.Messages.Get("WrongOSForTerminal_BRAVADOR"), TerminalName, Lanlara.Xml.Messages.Get("NeededOSNotFound_BRAVADOR")));
								Log.Write(message, Log.LogLevel.Normal);
								FirePrintMessage(message);
								newManifest.Blocks.Remove(newSoftBlock);
								newSoftBlock = null;
							}
							if (oldSoftBlock != null)
							{
								RemoveBlockFromManifests(oldManifest, newManifest, oldSoftBlock);
								if (softUpdatePartFileNames.Length > 0)
								{
									foreach (string f in softUpdatePartFileNames)
									{
										BlockManifest partBlock = newManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
										if (partBlock != null)
										{
											RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
										}
										partBlock = oldManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
										if (partBlock != null)
										{
											RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
										}
									}
								}
								string message = (string.Format(Lanlara.Xml.Messages.Get("WrongSoftModelForTerminal_BRAVADOR"), TerminalName, Lanlara.Xml.Messages.Get("NeededOSNotFound_BRAVADOR")));
								Log.Write(message, Log.LogLevel.Normal);
								FirePrintMessage(message);
							}
						}
					}
					else if (!installOSFlag && softVersionDictionary.Count > 0)
					{
						// OS installation is off but component versions still needed checking. The
						// previous software and its parts are withdrawn from both manifests, while
						// newSoftBlock stays where it was and is still returned.
						RemoveBlockFromManifests(oldManifest, newManifest, oldSoftBlock);
						if (softUpdatePartFileNames != null && softUpdatePartFileNames.Length > 0)
						{
							foreach (string f in softUpdatePartFileNames)
							{
								BlockManifest partBlock = newManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
								if (partBlock != null)
								{
									RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
								}
								partBlock = oldManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
								if (partBlock != null)
								{
									RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
								}
							}
						}

						if (string.IsNullOrEmpty(reasonFail))
						{
							reasonFail = string.Format(Lanlara.Xml.Messages.Get("UpgradeOSRequired_BRAVADOR"), "");
						}

						string message = (string.Format(Lanlara.Xml.Messages.Get("WrongSoftModelForTerminal_BRAVADOR"), TerminalName, reasonFail));
						Log.Write(message, Log.LogLevel.Normal);
						FirePrintMessage(message);
					}
				}
				else if (oldSoftBlock != null)
				{
					// The search failed, so the previously published block and its parts are
					// removed. The message carries reasonFail from the search.
					RemoveBlockFromManifests(oldManifest, newManifest, oldSoftBlock);
					if (softUpdatePartFileNames.Length > 0)
					{
						foreach (string f in softUpdatePartFileNames)
						{
							BlockManifest partBlock = newManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
							if (partBlock != null)
							{
								RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
							}
							partBlock = oldManifest.FindBlockByPathFileNameOnly(Path.GetFileName(f));
							if (partBlock != null)
							{
								RemoveBlockFromManifests(oldManifest, newManifest, partBlock);
							}
						}
					}

					string message = (string.Format(Lanlara.Xml.Messages.Get("WrongSoftModelForTerminal_BRAVADOR"), TerminalName, reasonFail));
					Log.Write(message, Log.LogLevel.Normal);
					FirePrintMessage(message);
				}
				else
				{
					// The search failed and there is no previous block, so only a not-found
					// message is written.
					string message = (string.Format(Lanlara.Xml.Messages.Get("SoftNotFound_BRAVADOR"), TerminalName, reasonFail));
					Log.Write(message, Log.LogLevel.Normal);
					FirePrintMessage(message);
				}
				return newSoftBlock;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
				// The exception is logged here and rethrown, so the caller still sees the failure.
				throw;
			}
		}

		/// <summary>
		/// Выделение очередной части ПО для загрузки на терминал.
		/// </summary>
		/// <param name="response">Манифест (ответ от ПОС).</param>
		/// <param name="oldManifest">Предыдущий манифест.</param>
		/// <param name="newManifest">Новый манифест.</param>
		/// <param name="terminalNode">Узел терминала.</param>
		private void SplitSoftForTerminal(Manifest response, Manifest oldManifest, Manifest newManifest, XmlNodeCM terminalNode)
		{
			try
			{
				PluginParametersInfo pluginParameters = new PluginParametersInfo();
				BRAVADORHelpers.ParsePluginParameters(Document.GetSchemaElement(terminalNode), pluginParameters);
				// pathToInstalledSoftName, parsed from the terminal's schema element, locates the
				// node that holds the installed software file.
				XmlNodeCM softNode = XmlWithSchemaDocument.GetNode(terminalNode, pluginParameters.pathToInstalledSoftName);
				if (softNode != null)
				{
					XmlSchemaElement softSchemaElement = Document.GetSchemaElement(softNode);
					string softFileName = Path.GetFileName(softNode.InnerText);
					// The name may be rewritten through OnNewFileNameForBlock with the
					// NewFileNameForBlock handler. The lookup in oldManifest therefore uses the
					// published name, not the raw node text.
					softFileName = TLVFileGenerator.OnNewFileNameForBlock(softFileName, softNode, softSchemaElement, Document.Schema, NewFileNameForBlock);
					BlockManifest oldSoftBlock = oldManifest.FindBlockByPathFileNameOnly(softFileName);
					if (oldSoftBlock != null)
					{
						string softPath = FolderName + oldSoftBlock.path;
						// Only archives made of numbered parts are split. A single archive leaves
						// oldManifest untouched.
						if (IsSoftFileContainsMultipleParts(softPath))
						{
							string tempFolder = Lanlara.Xml.Util.GetTempFolder(@"Soft\" + TerminalName, false);
							bool isLastPart;
							// Passing the terminal's response makes the extracted part the first
							// one the terminal does not yet fully hold.
							string partFileName = ExtractPartFromSoftArchive(softPath, response, out isLastPart, tempFolder);
							if (!string.IsNullOrEmpty(partFileName))
							{
								// The part keeps its archive entry name, such as "2.Soft.zip", in
								// the terminal's folder and overwrites any earlier copy.
								string destFileName = FolderName + TerminalName + @"\" + Path.GetFileName(partFileName);
								if (File.Exists(partFileName))
								{
									File.Copy(partFileName, destFileName, true);
								}
								string additionalAttributes = Document.GetSchemaAttributeInternal(softSchemaElement, "Lanlara:PublishFileAddAttributeToManifest", null);
								if (!string.IsNullOrEmpty(additionalAttributes))
								{
									additionalAttributes = XmlWithSchemaDocument.GetNodeUINameByAttributeName2(softNode, softSchemaElement, false, additionalAttributes, false);
								}
								// The size is cast to int, and both the checksum and the size are
								// taken from the copied file, not the temp file.
								BlockManifest partBlock = new BlockManifest
								{
									fileName = destFileName,
									path = Path.GetFileName(destFileName),
									type = Manifest.INSTALLATION_FILE,
									size = (int)new FileInfo(destFileName).Length,
									checksum = CalculateChecksumForFile(destFileName),
									configManagerVersion = Assembly.GetEntryAssembly().GetName().Version.ToString()
								};
								TLVFileGenerator.AddAdditionalAttributesForPublishFile(additionalAttributes, partBlock);
								if (FromServer)
								{
									partBlock.additionalFlags.Add(new Pair<string, string>("DSVersion", Assembly.GetEntryAssembly().GetName().Version.ToString()));
								}
								if (!isLastPart)
								{
									// More parts follow this one, so the terminal is told to
									// reconnect after restarting and fetch the next part in a
									// later publication.
									partBlock.additionalFlags.Add(new Pair<string, string>("ReconnectAfterRestart", "1"));
								}
								newManifest.Blocks.Add(partBlock);
								oldManifest.Blocks.Remove(oldSoftBlock);
							}
							else
							{
								// No part needs loading, so the whole-archive block is removed
								// from oldManifest with nothing replacing it.
								oldManifest.Blocks.Remove(oldSoftBlock);
							}
							Log.Write(string.Format(Lanlara.Xml.Messages.Get("RemoveBlockFromManifest_BelveLix"), "SplitSoftForTerminal"), Log.LogLevel.Detailed);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are only logged. A failure part-way through keeps whatever copy or
				// manifest change was already made.
				Log.Write(ex);
			}
		}

		/// <summary>
		/// Извлечь из архива ПО первую часть, которая ещё не загружена на терминал.
		/// </summary>
		/// <param name="fileName">Архив с ПО.</param>
		/// <param name="response">Манифест (ответ от ПОС).</param>
		/// <param name="isLastPart">Является ли часть последней.</param>
		/// <param name="tempFolder">Временная папка.</param>
		private static string ExtractPartFromSoftArchive(string fileName, Manifest response, out bool isLastPart, string tempFolder)
		{
			string partFileName = null;
			// isLastPart stays true unless an entry for the part after the chosen one is met.
			isLastPart = true;
			Log.Write(string.Format(Lanlara.Xml.Messages.Get("SplittingSoftForLoading_BelveLix"), Path.GetFileName(fileName)), Log.LogLevel.Normal);
			try
			{
				using (ZipFile zipFile = new ZipFile(fileName))
				{
					// Parts are scanned in archive entry order, and meeting the next number's
					// entry ends the scan. If entries are ordered "2.B.zip", "1.A.zip", the scan
					// stops at the first entry with no part found.
					int partNumber = 1;
					string partPrefix = partNumber + ".";
					string nextPartPrefix = (partNumber + 1) + ".";
					bool partFound = false;
					for (int i = 0; i < zipFile.Count; ++i)
					{
						ZipEntry entry = zipFile[i];
						// The trailing dot in the prefix keeps "1." from matching names such as
						// "10.Soft.zip".
						if (!partFound && entry.Name.StartsWith(partPrefix) && entry.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
						{
							if (entry.IsFile && entry.CanDecompress)
							{
								partFileName = tempFolder + @"\" + entry.Name;
								// A name that resolves outside the temp folder is skipped without
								// advancing partNumber.
								if (!IsPathInsideFolder(partFileName, tempFolder))
								{
									partFileName = null;
									continue;
								}
								using (BinaryReader reader = new BinaryReader(zipFile.GetInputStream(entry)))
								{
									// The whole entry is read into memory using its declared size,
									// then any earlier file at the same temp path is replaced.
									byte[] data = reader.ReadBytes((int)entry.Size);
									File.Delete(partFileName);
									using (BinaryWriter writer = new BinaryWriter(File.Open(partFileName, FileMode.Create, FileAccess.Write)))
									{
										writer.Write(data);
										writer.Close();
									}
									reader.Close();
								}
								// A part is chosen when any of its files is missing from the
								// response, or when CalculateFilesChecksumHelper rejects it
								// against the response's checksum. A missing file ends the inner
								// scan at once.
								if (response != null)
								{
									using (ZipInputStream partStream = new ZipInputStream(File.OpenRead(partFileName)))
									{
										ZipEntry partEntry;
										while ((partEntry = partStream.GetNextEntry()) != null)
										{
											if (partEntry.IsFile)
											{
												BlockManifest block = response.FindBlockByPathFileNameOnly(partEntry.Name);
												if (block != null)
												{
													if (!CalculateFilesChecksumHelper(partStream, block.checksum, partFileName, partEntry.Name, null))
													{
														partFound = true;
													}
												}
												else
												{
													partFound = true;
													break;
												}
											}
										}
									}
									if (!partFound)
									{
										// A part the terminal already fully holds is removed from
										// the temp folder, and the search moves on to the next
										// number.
										File.Delete(partFileName);
									}
								}
								else
								{
									// Without a response the first part is taken as it is.
									partFound = true;
								}
								if (!partFound)
								{
									// For example, with entries "1.A.zip", "2.B.zip" and
									// "3.C.zip", if every file of 1.A matches, the prefixes become
									// "2." and "3.". If 2.B then differs it is chosen, and meeting
									// "3.C.zip" sets isLastPart to false.
									partNumber++;
									partPrefix = partNumber.ToString() + ".";
									nextPartPrefix = (partNumber + 1).ToString() + ".";
								}
							}
						}
						else if (entry.IsFile && entry.Name.StartsWith(nextPartPrefix) && entry.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
						{
							isLastPart = false;
							break;
						}
					}
					// When every part is already held, or no numbered part exists, null is
					// returned and the case is logged.
					if (!partFound)
					{
						partFileName = null;
						Log.Write(string.Format(Lanlara.Xml.Messages.Get("SplittingSoftForLoadingPartNotFound_BelveLix"), Path.GetFileName(fileName)), Log.LogLevel.Normal);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
				// Any failure yields null, so callers treat it as having no part to load.
				partFileName = null;
			}
			return partFileName;
		}

		/// <summary>
		/// Извлечь из архива ПО, указанного в узле, первую незагруженную часть.
		/// </summary>
		/// <param name="node">Узел с ПО.</param>
		/// <param name="doc">Публикуемый документ.</param>
		/// <param name="response">Манифест (ответ от ПОС).</param>
		/// <param name="isLastPart">Является ли часть последней.</param>
		/// <param name="tempFolder">Временная папка.</param>
		private static string ExtractPartFromSoftArchive(XmlNodeCM node, DocumentProxy doc, Manifest response, out bool isLastPart, string tempFolder = null)
		{
			string partFileName = null;
			isLastPart = true;
			try
			{
				string softFileName = node.InnerText;
				string extension = Path.GetExtension(softFileName);
				// Only names with a .zip extension, in any case, are handled. Other names return
				// null with isLastPart true.
				if (extension != null && extension.ToLower() == ".zip")
				{
					string defaultTempFolder = null;
					if (string.IsNullOrEmpty(tempFolder))
					{
						defaultTempFolder = Lanlara.Xml.Util.GetTempFolder(null, false);
					}
					string archiveFileName = null;
					bool storeFilesOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk");
					// With database storage and without StoreFilesOnDisk, the node text names a
					// database file. Its group comes from the "Lanlara:EditorParams" schema
					// attribute, and its bytes are written to a temp file named after the archive.
					if (Settings.Storage == Settings.StorageType.Database && !storeFilesOnDisk)
					{
						string editorParams = XmlWithSchemaDocument.GetSchemaAttribute(doc.GetSchemaElement(node), "Lanlara:EditorParams", null);
						string group = null;
						string editorFileName = null;
						if (editorParams != null)
						{
							DatabaseUtil.SplitFileName(editorParams, out editorFileName, out group);
						}
						string dbFileName = DatabaseUtil.MakeFileNameWithGroup(softFileName, group);
						byte[] fileData = doc.DBConnection.LoadFile(dbFileName);
						if (fileData != null)
						{
							archiveFileName = (string.IsNullOrEmpty(tempFolder) ? defaultTempFolder : tempFolder) + Path.GetFileName(softFileName);
							if (File.Exists(archiveFileName))
							{
								File.Delete(archiveFileName);
							}
							using (BinaryWriter writer = new BinaryWriter(File.Open(archiveFileName, FileMode.Create, FileAccess.ReadWrite)))
							{
								writer.Write(fileData);
							}
						}
					}
					else
					{
						// Otherwise the node text itself is used as the archive's path on disk.
						archiveFileName = softFileName;
					}
					// The part is extracted into tempFolder, or into the default folder when none
					// was given.
					partFileName = ExtractPartFromSoftArchive(archiveFileName, response, out isLastPart, string.IsNullOrEmpty(tempFolder) ? defaultTempFolder : tempFolder);
					// The temporary archive copy is deleted only when it went to the default temp
					// folder. A folder supplied by the caller keeps its copy.
					if (Settings.Storage == Settings.StorageType.Database && !storeFilesOnDisk && !string.IsNullOrEmpty(archiveFileName) && !string.IsNullOrEmpty(defaultTempFolder))
					{
						File.Delete(archiveFileName);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return partFileName;
		}

		/// <summary>
		/// Проверить, что путь находится внутри папки.
		/// </summary>
		/// <param name="path">Путь к файлу.</param>
		/// <param name="folder">Папка.</param>
		private static bool IsPathInsideFolder(string path, string folder)
		{
			// Appending a separator before normalising makes the prefix test match whole folder
			// names. "C:\Tmp\Soft" accepts "C:\Tmp\Soft\1.A.zip" but not "C:\Tmp\SoftX\1.A.zip".
			string basePath = Path.GetFullPath(folder + @"\");
			if (!basePath.EndsWith(@"\"))
			{
				basePath += @"\";
			}
			// GetFullPath resolves ".." segments, so "C:\Tmp\Soft\..\x.zip" becomes "C:\Tmp\x.zip"
			// and fails the test. The comparison ignores case.
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Получить названия файлов с ПС.
		/// </summary>
		/// <param name="fileName">Файл.</param>
		private static List<Pair<int, string>> GetPartNamesFromSoftArchive(string fileName)
		{
			// Pairs are kept in archive order, unsorted, and duplicate numbers are not merged.
			List<Pair<int, string>> partFileNames = new List<Pair<int, string>>();
			try
			{
				using (ZipFile zipFile = new ZipFile(fileName))
				{
					for (int i = 0; i < zipFile.Count; ++i)
					{
						ZipEntry entry = zipFile[i];
						if (entry.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
						{
							int dotNumber = entry.Name.IndexOf('.'); // Префикс имени файла всегда в виде '1.', например, '1.SoftName.zip'. Всегда по '.' predefinedPartNumber
							string partNumber = (dotNumber != -1) ? entry.Name.Substring(0, dotNumber) : null;
							int predefinedPartNumber;
							// "12.Soft.zip" gives the pair (12, "12.Soft.zip"). "Soft.zip" has the
							// prefix "Soft", which does not parse, so it is skipped.
							if (int.TryParse(partNumber, out predefinedPartNumber))
							{
								if (entry.IsFile && entry.CanDecompress)
								{
									partFileNames.Add(new Pair<int, string>(predefinedPartNumber, entry.Name));
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// On error the pairs gathered so far are still returned.
				Log.Write(ex);
			}
			return partFileNames;
		}
	}
}
