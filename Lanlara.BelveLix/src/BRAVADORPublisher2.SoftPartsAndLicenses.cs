/*
 * Part of a TLV file generator that handles installation software archives, manifests and license
 * files for terminals. A software archive named by a document node is copied from the database to
 * a temp folder when needed and checked for how many parts it holds. Installed-software manifest
 * blocks and installation flags can be removed, after which the manifest is regenerated. License
 * files are looked up either in the database group "licenses" or in a plugin-configured folder,
 * copied to a temp folder and placed into a terminal's parameters zip archive, with an optional
 * signature and with the archive's DIRPARAM manifest updated to match. The "licensed" field of a
 * terminal's log record is set from a caller-supplied flag, and AppendTag rewrites each tag for a
 * valued node so that its counter advances and a type code is inserted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.ConfigMaster.Attributes;
using Lanlara.DB;
using Lanlara.BelveLix.Models;
using Lanlara.ConfigMaster.Automation;

namespace Lanlara.BelveLix
{
    public partial class BRAVADORPublisher2 : TLVFileGenerator
    {
        /// <summary>
        /// Sets the tag object that the inherited TLV generation uses for this instance.
        /// </summary>
        public BRAVADORPublisher2()
        {
            TLVTag = new xTag.SimpleTLVTag();
        }

        /// <summary>
        /// Returns number-and-name pairs for the parts inside the zip archive named by the node's
        /// text. The list is empty when the name is not a .zip, the archive has fewer than two
        /// parts, the database has no such file, or any step throws (the exception is logged). In
        /// database mode without the StoreFilesOnDisk schema flag, the file is first written to a
        /// temporary folder; otherwise the node text is used directly as the path.
        /// </summary>
        private static List<Pair<int, string>> GetPartNamesFromSoftArchive(XmlNodeCM node, DocumentProxy doc, string tempFolder)
        {
            var result = new List<Pair<int, string>>();
            try
            {
                // if the file has not been edited yet, then we take it from the database
                string fileName = node.InnerText;
                string extension = Path.GetExtension(fileName);
                // The extension comparison is case-insensitive through ToLower, so "SOFT.ZIP"
                // qualifies; any other extension returns the empty list without touching storage
                // or disk.
                if (extension != null && extension.ToLower() == ".zip")
                {
                    string storagePath = null;
                    // The generic temp folder is fetched only when the caller gives no folder;
                    // otherwise storagePath stays null, which later also decides whether the
                    // temporary copy is deleted.
                    if (String.IsNullOrEmpty(tempFolder)) storagePath = Util.GetTempFolder("Soft", false);
                    string resultingFile = null;
                    bool storeOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk");
                    // Files are fetched from the database only when storage is Database and the
                    // schema does not ask for on-disk storage; the cleanup step repeats both
                    // conditions so that it undoes exactly this branch.
                    if (Settings.Storage == Settings.StorageType.Database && !storeOnDisk)
                    {
                        string path = XmlWithSchemaDocument.GetSchemaAttribute(doc.GetSchemaElement(node),
                            AttributeNames.EditorParams);
                        string fileGroup = null;
                        string temp;
                        // The editor parameters of the node's schema element carry a group name,
                        // which SplitFileName extracts and MakeFileNameWithGroup joins to the
                        // node's file name to form the database key; with no parameters the group
                        // stays null.
                        if ( path != null ) DatabaseUtil.SplitFileName( path, out temp, out fileGroup );
                        string dbFileName = DatabaseUtil.MakeFileNameWithGroup(fileName, fileGroup);
                        byte[] buffer = doc.DBConnection.LoadFile( dbFileName );
                        if (buffer != null)
                        {
                            // The target path is built by plain concatenation, so the folder
                            // string must already end with a directory separator; any existing
                            // file at that path is deleted and replaced with the loaded bytes.
                            resultingFile = (String.IsNullOrEmpty(tempFolder) ? storagePath : tempFolder)
                                 + Path.GetFileName(fileName);
                            if (File.Exists(resultingFile))
                                File.Delete(resultingFile);
                            using (var writer = new BinaryWriter(File.Open(resultingFile, FileMode.Create, FileAccess.ReadWrite)))
                            {
                                writer.Write(buffer);
                            }
                        }
                    }
                    else
                    {
                        // Outside database mode the node text is treated as a readable path on
                        // disk, and nothing is copied or deleted.
                        resultingFile = fileName;
                    }
                    // If the database load returned null, resultingFile is still null here.
                    // Path.GetExtension(null) returns null, so the check yields false and the
                    // result stays empty.
                    if (IsSoftFileContainsMultipleParts(resultingFile))
                    {
                        result = GetPartNamesFromSoftArchive(resultingFile);
                    }
                    // The copy is removed only when it was written to the generic temp folder;
                    // when the caller supplied tempFolder, storagePath is null and the extracted
                    // file stays there.
                    if (Settings.Storage == Settings.StorageType.Database && !storeOnDisk
                        && !String.IsNullOrEmpty(resultingFile) && !String.IsNullOrEmpty(storagePath))
                    {
                        File.Delete(resultingFile);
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
        /// Returns true when any name in the list ends with fileName, ignoring case, so a bare file
        /// name matches a part stored with a path prefix: "soft/App_001.zip" ends with
        /// "app_001.zip". An empty list yields false.
        /// </summary>
        private static bool IsFileNameIsSoftwareName(string fileName, List<Pair<int, string>> softwareFileNames)
        {
            bool result = false;
            foreach (var softwareFileName in softwareFileNames)
            {
                if (softwareFileName.Second.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    result = true; break;
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether fileName is the highest-numbered of the terminal's software parts. It
        /// returns false if the terminal node or its installed-software node (found through the
        /// path in the plugin parameters) is missing, if the part list is empty, or if an exception
        /// is logged.
        /// </summary>
        private static bool IsFileNameIsLastSoftPart(string fileName, DocumentProxy doc, string terminalId)
        {
            bool result = false;
            try
            {
                XmlNodeCM terminalNode = NodeNamesResolverStatic.GetTerminalNodeFromDocument(doc, terminalId);
                if (terminalNode != null)
                {
                    PluginParametersInfo parameters = new PluginParametersInfo();
                    BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalNode), parameters);
                    // The installed-software node must exist, but its value is not read; only its
                    // presence allows the comparison.
                    XmlNodeCM softNode = XmlWithSchemaDocument.GetNode(terminalNode, parameters.pathToInstalledSoftName);
                    if (softNode != null)
                    {
                        List<Pair<int, string>> softwareParts = GetSoftwarePartsFileNames(doc, terminalId);
                        if (softwareParts.Count > 0)
                        {
                            // Sorting by number puts the last part at the end, so parts numbered
                            // 3, 1, 2 become 1, 2, 3 and part 3 is compared; the name comparison
                            // is exact and case-sensitive.
                            softwareParts.Sort((x, y) => (x.First.CompareTo(y.First)));
                            result = (softwareParts[softwareParts.Count - 1].Second == fileName);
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
        /// A file counts as multi-part only if it has a .zip extension in any case and the archive
        /// yields at least two part names; a single-part or non-zip file returns false.
        /// </summary>
        private static bool IsSoftFileContainsMultipleParts(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            if (extension != null && extension.ToLower() == ".zip")
            {
                List<Pair<int, string>> softNames = GetPartNamesFromSoftArchive(fileName);
                // One part is treated as an ordinary archive, while two or more mean a split
                // installation.
                if (softNames.Count >= 2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Undoes published installation software in four steps. It clears the installed flag in
        /// the terminal node, removes the installation file's manifest block (or the blocks of its
        /// numbered parts when the whole file has none), resets matching additional flags in every
        /// block, and rewrites the terminal's manifest.
        /// </summary>
        private void RemoveInstallationSoftAndFlags(DocumentProxy doc, Manifest oldManifest, XmlNodeCM terminalNode, string installationFileName, string folderName)
        {
            // удаление инсталляционного ПО и флагов установки, проставленных CM
            PluginParametersInfo parameters = new PluginParametersInfo();
            BRAVADORHelpers.ParsePluginParameters(doc.GetSchemaElement(terminalNode), parameters);

            // удаление флага установки
            if (SetInstallFlagHelper(doc, terminalNode, parameters.pathToInstalledFlag, null))
            {
                // The node is saved only when SetInstallFlagHelper reports a change, so an already
                // cleared flag causes no database write.
                doc.SaveNodeToDB(XmlWithSchemaDocument.GetRecordAnchor(terminalNode), null, true, false); // пишем новый файл в БД
            }
            // 1) удаление файла с инсталляционным ПО из манифеста
            BlockManifest blockToRemove = oldManifest.FindBlockByPathFileNameOnly(installationFileName);
            // When the unsplit file has a block, only that block is removed; the split-part search
            // runs only when there is none.
            if (blockToRemove != null)
            {
                Log.Write(string.Format(Messages.Get("RemoveBlockFromManifest_BelveLix"), "RemoveInstallationSoftAndFlags"), Log.LogLevel.service_info);
                oldManifest.Blocks.Remove(blockToRemove);
            }
            else
            {
                // проверка на разрезанные архивы
                string[] parts = GetPartFiles(FolderName + Util.EscapeFileName(TerminalName), installationFileName);
                // Parts are looked up on disk in FolderName plus the escaped terminal name, using
                // the _NNN naming of GetPartFiles; each part that has a block is removed and
                // logged separately.
                foreach (var part in parts)
                {
                    blockToRemove = oldManifest.FindBlockByPathFileNameOnly(part);
                    if (blockToRemove != null)
                    {
                        Log.Write(string.Format(Messages.Get("RemoveBlockFromManifest_BelveLix"), "RemoveInstallationSoftAndFlags"), Log.LogLevel.service_info);
                        oldManifest.Blocks.Remove(blockToRemove);

                    }
                }
            }
            // 2) удаление флагов
            // Search this flag in manifests
            int pathToInstalledStartIndex = parameters.pathToInstalledFlag.LastIndexOf('/');
            // The flag name is the last segment of the configured flag path, so
            // "Installation/Flags/Installed" gives "Installed"; a path without '/', or whose only
            // '/' is at index 0, is used whole.
            string uniposFlagFolderName = pathToInstalledStartIndex > 0 ? parameters.pathToInstalledFlag.Substring(pathToInstalledStartIndex + 1) : parameters.pathToInstalledFlag;
            // Every block is scanned, not only the removed one, so the flag is reset to "0"
            // wherever it appears in the manifest.
            foreach (var item in oldManifest.Blocks)
            {
                for (int i = 0; i < item.additionalFlags.Count; i++)
                {
                    Pair<string, string> flag = item.additionalFlags[i];
                    if (String.Equals(flag.First.ToString(), uniposFlagFolderName, StringComparison.OrdinalIgnoreCase))
                    {
                        flag.Second = "0";
                        // Writing the pair back into the list keeps the new value whether Pair is
                        // a class or a value type.
                        item.additionalFlags[i] = flag;
                    }
                }
            }
            // The manifest is always regenerated, even when nothing was removed.
            oldManifest.Generate(FolderName, TerminalName, 1);
        }

        /// <summary>
        /// Reads the first manifest entry (in archive order) whose lowercase name is in the list,
        /// and parses its ASCII text into a Manifest. Returns null when no entry matches or when
        /// opening or reading throws; exceptions are logged.
        /// </summary>
        private static Manifest GetCalculatedChecksumsFromArchive(string fileName)
        {
            Manifest result = null;
            try
            {
                StringListInLowerCase manifestNames = new StringListInLowerCase { "dir.txt", "1/dir.txt", "DIRPARAM.mnf" };

                using (ZipFile zipFile = new ZipFile(fileName))
                {
                    for (int i = 0; i < zipFile.Count; i++)
                    {
                        ZipEntry entry = zipFile[i];
                        // Only file entries that can be decompressed are considered, and names are
                        // lowercased before the lookup, so "1/DIR.TXT" is looked up as
                        // "1/dir.txt".
                        if (entry.IsFile && entry.CanDecompress && manifestNames.Contains(entry.Name.ToLower()))
                        {
                            // The entry is read in a single call of Size bytes, so its declared
                            // size must fit in an int; the bytes are decoded as ASCII before
                            // parsing.
                            var sb = new StringBuilder((int)entry.Size);
                            using (var reader = new BinaryReader(zipFile.GetInputStream(entry)))
                                using (var writer = new StringWriter(sb))
                                    writer.Write(Encoding.ASCII.GetString(reader.ReadBytes((int)entry.Size)));
                            result = new Manifest();
                            result.ManifestFromString(sb.ToString());
                            // Only the first matching entry is used; a later dir.txt or
                            // DIRPARAM.mnf in the same archive is ignored.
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
        /// Finds the first installation-file block of the old manifest whose path ends with the
        /// file name given by any common installation node of the document. It then removes the
        /// block with that path from both the old and the new manifest; if no block matches,
        /// neither manifest changes.
        /// </summary>
        private void RemoveOldSoftBlockFromManifests(Manifest oldManifest, Manifest newManifest)
        {
            // 1) найти node-файл с атрибутом "SchemaFlags"="Lanlara:PublishAsCommonInstall"
            List<XmlNodeCM> commonNodes = null;
            // 2) из этого файла брать "UNIPOS.Common\InstallationPreset\Installation\FileName" и сравнивать 
            // с тем, куда ФС кладет файлы в манифесте
            BlockManifest block = null;
            foreach (BlockManifest item in oldManifest.Blocks)
            {
                if (item.type == Manifest.INSTALLATION_FILE)
                {
                    // Common installation nodes are read from the document only once, when the
                    // first installation-file block is met, so manifests without such blocks never
                    // query the document.
                    if (commonNodes == null)
                    {
                        commonNodes = XmlWithSchemaDocument.GetNodesBySchemaPath(Document.Xml, "UNIPOS.Common\\InstallationPreset\\Installation");
                    }
                    foreach (XmlNodeCM node in commonNodes)
                    {
                        XmlNodeCM fileNode = XmlWithSchemaDocument.GetChildByName(node, "FileName");
                        if (fileNode != null)
                        {
                            string blockFileName = Path.GetFileName(fileNode.InnerText);
                            // Only the file-name part of the configured name is compared, so a
                            // FileName of "Soft\Setup.exe" matches a block path ending in
                            // "setup.exe", ignoring case.
                            if (item.path.EndsWith(blockFileName, StringComparison.OrdinalIgnoreCase)) { block = item; break; }
                        }
                    }
                    // Leaves the outer loop as soon as a match is found, so at most one block is
                    // removed per call.
                    if (block != null) break;
                }
            }

            // 3) найти соответствующий блок в обоих манифестах и удалить его
            if (block != null)
            {
                Log.Write(string.Format(Messages.Get("RemoveBlockFromManifest_BelveLix"), "RemoveOldSoftBlockFromManifests"), Log.LogLevel.service_info);
                // Each manifest is searched separately by the matched path, because the new
                // manifest holds its own block objects; a block missing from either manifest is
                // skipped.
                BlockManifest oldBlock = oldManifest.FindBlockByPathFileNameOnly(block.path);
                BlockManifest newBlock = newManifest.FindBlockByPathFileNameOnly(block.path);
                if (oldBlock != null)
                    oldManifest.Blocks.Remove(oldBlock);
                if (newBlock != null)
                    newManifest.Blocks.Remove(newBlock);
            }
        }

        /// <summary>
        /// Находит файлы с трехзначными окончаниями: _001.exe, _011.exe, и т.д.
        /// </summary>
        public static string[] GetPartFiles(string folder, string fileName)
        {
            // Builds a wildcard pattern from the name, so "setup.exe" gives "setup_???.exe".
            string pattern = string.Format("{0}_???{1}", Path.GetFileNameWithoutExtension(fileName), Path.GetExtension(fileName));
            // Directory.GetFiles returns full paths, so callers receive paths rather than bare
            // names; a folder that does not exist makes it throw.
            var files = Directory.GetFiles(folder, pattern);
            List<string> resultFile = new List<string>();
            if (files.Length > 0)
            {
                foreach (var item in files)
                {
                    string filePrefix = Path.GetFileNameWithoutExtension(item);
                    // Keeps only names whose last three characters before the extension are
                    // digits, so setup_001.exe is kept and setup_abc.exe is dropped.
                    if (filePrefix.Length > 3 && Char.IsDigit(filePrefix[filePrefix.Length - 1])
                        && Char.IsDigit(filePrefix[filePrefix.Length - 2])
                        && Char.IsDigit(filePrefix[filePrefix.Length - 3]))
                    {
                        resultFile.Add(item);
                    }
                }
            }
            return resultFile.ToArray();
        }

        /// <summary>
        /// Looks for the first response block that carries a LicenseNumber flag. When one is found,
        /// the license file is fetched from storage into a temp folder, placed into the parameters
        /// archive, and the archive's block in oldManifest gets the new size and checksum. Any
        /// exception is logged and swallowed.
        /// </summary>
        private void ProcessLicenseNumberInTerminalResponse(Manifest response, string parametersFileName, Manifest oldManifest)
        {
            // проверка, нужно ли вносить ответное лицензирование от терминала
            // 1) Если в ответе на применение лицензирования есть в манифесте свойство с именем "LicenseNumber",
            // то это значит, что терминал прислал ответное лицензирование, которое нужно залить обратно на сервер.
            // Алгоритм:
            // 2) проверить, есть ли уже в CM термнале файл лицензирования с таким именем
            // (по аналогии с секцией сборки, см.AddLicenseFileIfNeeded)
            try
            {
                foreach (var blockManifest in response.Blocks)
                {
                    string licenseNumber = blockManifest.FindAdditionalFlag("LicenseNumber");
                    if (!String.IsNullOrEmpty(licenseNumber))
                    {
                        string folderName = Util.GetTempFolder("License", false);
                        // GetFileNameForLicense returns null when storage is not Database or no
                        // license is found; AddLicenseFileToParameters then does nothing and the
                        // checksums stay as they were.
                        string licenseFile = GetFileNameForLicense(licenseNumber, folderName, Document);
                        // 4) перезаписать файл в параметрах, пересчитать контрольные суммы
                        // т.е. две операции: удалить старый файл от ТМ и добавить новый, присланый от терминала
                        // обновить контрольные суммы
                        AddLicenseFileToParameters(licenseFile, parametersFileName, TerminalName, Document);
                        // The temporary license copy is deleted only after it has been written
                        // into the archive.
                        if (licenseFile != null)
                        {
                            File.Delete(licenseFile);
                            // The parameters block is matched by the archive's bare file name;
                            // since the archive changed on disk, its size and checksum must be
                            // recalculated or the manifest would describe the old archive.
                            BlockManifest checkSumBlock = oldManifest.FindBlockByPath(Path.GetFileName(parametersFileName));
                            if (checkSumBlock != null)
                            {
                                checkSumBlock.size = (int)new FileInfo(parametersFileName).Length;
                                checkSumBlock.checksum = CalculateChecksumForFile(parametersFileName);
                            }
                        }
                        // Stops after the first license number even if later blocks carry one.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Replaces or adds the license file in the parameters zip, optionally with a signature
        /// file, then updates the archive's DIRPARAM manifest to match the new entry. A null
        /// licenseFile does nothing. The first update is committed before the manifest is read
        /// back, because GetCalculatedChecksumsFromArchive opens the file anew.
        /// </summary>
        private static void AddLicenseFileToParameters(string licenseFile, string parametersFileName, String terminalID, DocumentProxy doc)
        {
            if (licenseFile != null)
            {
                using (ZipFile zip = new ZipFile(parametersFileName))
                {
                    zip.BeginUpdate();

                    // The lookup ignores case, so an existing "ABC.tlv" is replaced by "abc.tlv"
                    // rather than kept beside it.
                    int fileNumber = zip.FindEntry(Path.GetFileName(licenseFile), true);
                    if (fileNumber != -1)
                    {
                        zip.Delete( zip[fileNumber] );
                    }
                    // The entry is stored under the bare file name at the archive root.
                    zip.Add(licenseFile, Path.GetFileName(licenseFile));

                    // для замещения лицензии файлом от терминала мы замещаем файл лицензии ,
                    // а также параметров.
                    if (PublishPluginSettings.UseParametersSigning)
                    {
                        // добавление цифровой подписи для файла с лицензией
                        using (var reader = new BinaryReader(File.Open(licenseFile, FileMode.Open,
                        FileAccess.Read, FileShare.Read)))
                        {
                            // The signature is computed over the full license bytes; when the
                            // helper returns null, no .sig file is written or added.
                            byte[] signature = CalculateChecksumHelper(reader.ReadBytes((int)reader.BaseStream.Length),
                                doc, null, true);
                            if (signature != null)
                            {
                                // записать подпись в файл *.sig
                                string digSignName = String.Format("{0}\\{1}", Path.GetDirectoryName(licenseFile),
                                    Path.GetFileName(licenseFile) + ".sig");
                                // The signature is written next to the license as its name plus
                                // ".sig", such as "abc.tlv.sig", and added to the archive under
                                // that name; the .sig file stays in the license folder.
                                using (var writer = new BinaryWriter(File.Open(digSignName,
                                      FileMode.Create, FileAccess.Write)))
                                {
                                    writer.Write(signature);
                                }
                                zip.Add(digSignName, Path.GetFileName(digSignName));
                            }
                        }
                    }
                    // CommitUpdate writes the deletion and additions made since BeginUpdate into
                    // the archive file.
                    zip.CommitUpdate();
                }
                // Reads the manifest back from the updated archive; null means the archive has no
                // manifest entry or reading failed.
                Manifest dirParam = GetCalculatedChecksumsFromArchive(parametersFileName);
                if (dirParam != null)
                {                    
                    // пересчитываем контрольную сумму для tlv в dirparam.mnf
                    BlockManifest blockTlv = dirParam.FindBlockByPath(Path.GetFileName(licenseFile));
                    using (var reader = new BinaryReader(File.Open(licenseFile, FileMode.Open,
                        FileAccess.Read, FileShare.Read)))
                    {
                        // A license without a block gets a new installation-file block, while an
                        // existing block only has its checksum and size refreshed.
                        if (blockTlv == null)
                        {
                            blockTlv = new BlockManifest()
                            {
                                checksum = Lanlara.PublishLibrary.TLVFileGenerator.GetMd5FileChecksum(reader.BaseStream),
                                path = Path.GetFileName(licenseFile),
                                type = Manifest.INSTALLATION_FILE,
                                size = (int)reader.BaseStream.Length,
                            };
                            dirParam.Blocks.Add(blockTlv);
                        }
                        else
                        {
                            // The MD5 is computed from the stream first, and the size then comes
                            // from the stream's Length.
                            blockTlv.checksum = Lanlara.PublishLibrary.TLVFileGenerator.GetMd5FileChecksum(reader.BaseStream);
                            blockTlv.size = (int)reader.BaseStream.Length;
                        }
                    }

                    // запись DirParam.mnf в файл
                    string folderName = Path.GetDirectoryName(licenseFile);
                    string fileName = "DIRPARAM.mnf";
                    // The manifest is generated into the license's folder, and the code then
                    // expects DIRPARAM.mnf there; the path falls back to the bare name when the
                    // folder is empty.
                    dirParam.Generate(folderName, "DIRPARAM" , 1);
                    string manifestFilePath = fileName;
                    if (!String.IsNullOrEmpty(folderName))
                    {
                        manifestFilePath = Path.Combine(folderName, fileName);
                    }
                    // перезапись файла в параметрах
                    using (ZipFile zip = new ZipFile(parametersFileName))
                    {
                        // A second update session is needed because the first was already
                        // committed; the entry is added under the bare name DIRPARAM.mnf.
                        zip.BeginUpdate();
                        zip.Add(manifestFilePath, fileName);
                        zip.CommitUpdate();
                    }
                }
                else
                {
                    // When the archive has no manifest, a fresh one is built by
                    // MakeParametersFileChecksum, using the license's folder as the working
                    // folder.
                    dirParam = new Manifest();
                    // генерация манифеста для того, чтобы посчитать контрольную сумму
                    // файла *.tlv, добавленного в архив с настройками
                    MakeParametersFileChecksum(parametersFileName, dirParam, null, Path.GetDirectoryName(licenseFile));
                }
                Log.Write(string.Format(Messages.Get("LicenseForTerminalFound_BRAVADOR"), Path.GetFileName(licenseFile), terminalID), Log.LogLevel.service_info);
            }
        }

        /// <summary>
        /// Locates the license file for a license number, copies it into folderName and returns the
        /// copy's path, or null if nothing was copied. The name comes from GenerateLicenseFileName,
        /// so its case follows the schema flags. In database mode the bytes come from the first
        /// "licenses" group file whose base name equals the number ignoring case; with
        /// StoreFilesOnDisk the file is copied from the plugin's license folder.
        /// </summary>
        private static string GetFileNameForLicense(string licenceNumber, string folderName, DocumentProxy doc)
        {            
            string result = null;

            // Licenses are looked up only when storage is Database; otherwise the result is
            // always null.
            if (Settings.Storage == Settings.StorageType.Database)
            {
                // сначала проверяем каталог "licenses" в локасторе
                bool storeOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk");
                string fileNameForLicense = GenerateLicenseFileName(licenceNumber, doc); 
                if (!storeOnDisk)
                {  
                    // The query pattern is "%licenses|" together with the file name, and the loop
                    // below filters the returned names again by group and base name.
                    string pattern = String.Format("%{0}|", "licenses");
                    ConfigFileInfo[] fileInfos = doc.DBConnection.GetFilesNamesStartedEndedWith(pattern, fileNameForLicense);
                    if (fileInfos != null)
                    {
                        //Ищем файлы с StringComparison.OrdinalIgnoreCase
                        for (int i = 0; i < fileInfos.Length; i++)
                        {
                            string tempFileName;
                            string fileGroup;
                            DatabaseUtil.SplitFileName(fileInfos[i].fileName, out tempFileName, out fileGroup);
                            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(tempFileName);
                            // A group of "%licenses|x%" trims to "licenses|x" and splits into
                            // "licenses" and "x"; at least two tags must exist and the first must
                            // be exactly "licenses".
                            fileGroup = fileGroup != null ? fileGroup.Trim('%') : null;
                            string[] tags = fileGroup != null ? fileGroup.Split('|') : null;
                            if (tags != null && tags.Length > 1 && tags[0] == "licenses" 
                                && String.Compare(fileNameWithoutExt, licenceNumber, comparisonType: StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                byte[] buffer = doc.DBConnection.LoadFile(fileInfos[i].fileName);
                                if (buffer != null)
                                {
                                    // folderName is concatenated directly, so it must end with a
                                    // separator; any older copy at that path is replaced.
                                    result = folderName + fileNameForLicense;
                                    if (File.Exists(result))
                                        File.Delete(result);
                                    using (var writer = new BinaryWriter(File.Open(result, FileMode.Create, FileAccess.ReadWrite)))
                                    {
                                        writer.Write(buffer);
                                    }
                                }
                                // The loop ends at the first matching name even when its load
                                // returned null, in which case null is returned.
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // LicenseFolder from plugin parameters
                    string filenNameOnDisk = BelveLixPluginSettings.LicenseFolder + "\\" + fileNameForLicense;
                    // The disk path joins LicenseFolder and the generated name with a backslash.
                    if (File.Exists(filenNameOnDisk))
                    {
                        // The copy overwrites any earlier file at the target path.
                        result = folderName + fileNameForLicense;
                        File.Copy(filenNameOnDisk, result, true); // не меняем файл на диске
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the "licensed" field of the terminal's log dictionary record to the localized Yes
        /// or No text. Returns true only when the field exists and its text changed. A null
        /// terminal node, missing log node, empty anchor, missing record or field, an equal value,
        /// or a logged exception all give false.
        /// </summary>
        private static bool SetLicensedInLog(DocumentProxy doc, XmlNodeCM terminalNodе, bool isLicensed)
        {
            bool result = false;
            if (terminalNodе != null)
            {
                try
                {
                    // The log node is found by its schema AnchorRef path within the terminal's
                    // subtree.
                    XmlNodeCM logNode = FindLogNode(doc, terminalNodе, "UNIPOS.Common\\LogPreset\\Log");

                    if (logNode != null)
                    {
                        // An empty anchor means the log node refers to no record, so nothing is
                        // changed.
                        CAnchor anchor = XmlWithSchemaDocument.GetRecordAnchorRef(logNode, true); // get "Lanlara:AnchorRef" attr.
                        if (!anchor.IsEmpty())
                        {
                            // The record is the dictionary entry the anchor refers to, loaded from
                            // the database, not a child of the terminal node.
                            XmlNodeCM record = doc.GetDictionaryRecord(anchor); // load node from DB
                            if (record != null)
                            {
                                var licensedNode = XmlWithSchemaDocument.GetChildByName(record, "licensed");
                                // The stored value is localized text, so the comparison below
                                // depends on the current message language.
                                string newValue = isLicensed ? Messages.Get("Yes") : Messages.Get("No");

                                // When the text already matches, the field is left alone and
                                // nothing is logged.
                                if (licensedNode != null && licensedNode.InnerText != newValue)
                                {
                                    string message = String.Format(Messages.Get("ReportFileSetNewValue_BRAVADOR"),
                                            licensedNode.Name, licensedNode.InnerText, newValue);
                                    Log.Write(message, Log.LogLevel.service_info);
                                    doc.SetInnerText(licensedNode, newValue);
                                    result = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Reports whether a license file for the number exists, without loading it. Unlike
        /// GetFileNameForLicense, it does not check the storage setting and always looks for the
        /// number plus a lowercase ".tlv", ignoring the case flags.
        /// </summary>
        private static bool CheckLicenseForTerminal(string licenceNumber, DocumentProxy doc)
        {
            bool storeOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk");
            if (!storeOnDisk)
            {
                string fileName = licenceNumber + ".tlv";
                string pattern = String.Format("%{0}|", "licenses");
                ConfigFileInfo[] fileInfos = doc.DBConnection.GetFilesNamesStartedEndedWith(pattern, fileName);
                if (fileInfos != null)
                {
                    //Ищем файлы с StringComparison.OrdinalIgnoreCase
                    for (int i = 0; i < fileInfos.Length; i++)
                    {
                        string tempFileName;
                        string fileGroup;
                        DatabaseUtil.SplitFileName(fileInfos[i].fileName, out tempFileName, out fileGroup);
                        string fileNameWithoutExt = Path.GetFileNameWithoutExtension(tempFileName);
                        fileGroup = fileGroup != null ? fileGroup.Trim('%') : null;
                        string[] tags = fileGroup != null ? fileGroup.Split('|') : null;
                        // A match needs a group whose first '|'-separated tag is "licenses" and a
                        // base name equal to the number ignoring case; the first match ends the
                        // search.
                        if (tags != null && tags.Length > 1 && tags[0] == "licenses" 
                            && String.Compare(fileNameWithoutExt, licenceNumber, comparisonType: StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                // LicenseFolder from plugin parameters
                string filenNameOnDisk = BelveLixPluginSettings.LicenseFolder + "\\" + licenceNumber + ".tlv";
                // In on-disk mode, only the file's existence in the license folder is checked.
                if (File.Exists(filenNameOnDisk))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first search below termNode for a node whose schema element has an AnchorRef
        /// attribute equal to localLogPath; termNode itself is not checked. Children are visited
        /// from last to first, and each child's subtree is searched before its previous sibling, so
        /// when several nodes match, the one under a later child wins. Returns null when nothing
        /// matches.
        /// </summary>
        private static XmlNodeCM FindLogNode(DocumentProxy doc, XmlNodeCM termNode, string localLogPath)
        {
            XmlNodeCM result = null;
            // ищем ноду лога, "интересно" что узлы сохраняются на диск в обратном порядке, соответсвенно проход как мы поместили (get и add узлов)
            for (XmlNodeCM node = termNode.LastChild; node != null; node = node.PreviousSibling)
            {
                XmlSchemaElement element = doc.GetSchemaElement(node);
                // если у данной ноды есть схемный атрибут - AnchorRef и он равняется node - заполняем.
                string nodePath = XmlWithSchemaDocument.GetSchemaAttribute(element, AttributeNames.AnchorRef);
                if (nodePath != null && nodePath == localLogPath)
                {
                    result = node;
                    break;
                }
                // A child that does not match is searched recursively before moving on to its
                // previous sibling, and a hit in its subtree stops the loop.
                result = FindLogNode(doc, node, localLogPath);
                if (result != null) break;
            }
            return result;
        }

        /// <summary>
        /// Builds the license file name as the number plus ".tlv", with case forced by schema
        /// flags; for both name and extension the lowercase flag wins over the uppercase one. For
        /// example, "Ab12" with LicenseNameUpperCase and LicenseExtUpperCase gives "AB12.TLV", and
        /// with no flags gives "Ab12.tlv".
        /// </summary>
        private static string GenerateLicenseFileName(string licenseNumber, DocumentProxy doc)
        {
            bool logNameLowerCase = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "LicenseNameLowerCase");
            bool logNameUpperCase = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "LicenseNameUpperCase");
            bool logNameExtLowerCase = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "LicenseExtLowerCase");
            bool logNameExtUpperCase = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "LicenseExtUpperCase");
            string name = licenseNumber;
            // регистр букв наименования файла лицензии
            if (logNameLowerCase) name = name.ToLower();
            else if (logNameUpperCase) name = name.ToUpper();

            // The extension is already lowercase, so only the uppercase flag changes it.
            string ext = ".tlv";
            // регистр букв расширения файла лицензии
            if (logNameExtLowerCase) ext = ext.ToLower();
            else if (logNameExtUpperCase) ext = ext.ToUpper();

            return name + ext;
        }

        /// <summary>
        /// Проверяет, есть ли необходиоме лицензирование в файле параметров.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="terminalID">TerminalID</param>
        /// <param name="serialNumber">Serial number of terminal</param>
        /// <param name="terminalNodeSchema"></param>
        /// <returns></returns>
        /// <remarks>В правилах лицензирования может быть назначено, что терминал необходимо лицензировать по его серийному номеру.</remarks>
        private static bool? CheckLicenseForTerminalInParameters(DocumentProxy doc, string terminalID, string serialNumber, XmlSchemaElement terminalNodeSchema)
        {
            // Returns true when a license named by the serial number plus ".tlv" is found, false
            // when it is not, and null in database mode when the terminal's parameters archive
            // does not exist. In database mode the lookup is inside the published parameters zip;
            // with StoreFilesOnDisk it is in the plugin's license folder.
            bool storeOnDisk = XmlWithSchemaDocument.CheckSchemaFlagsAttribute(doc.Schema, "StoreFilesOnDisk");
            string fileName = serialNumber + ".tlv";
            if (!storeOnDisk)
            {
                bool subfolderid = false;
                // Forced settings are scanned for SeparatePublishFolderForTerminal; if it appears
                // more than once the last value wins, and if it is absent no extra subfolder is
                // used.
                var previousParams = XmlWithSchemaDocument.GetForcedSettings(doc.Schema);
                foreach (var item in previousParams)
                {
                    if (item.First != null)
                        switch (item.First)
                        {
                            case "SeparatePublishFolderForTerminal":
                                {
                                    subfolderid = Settings.IsTRUEstring(item.Second.First);
                                    break;
                                }
                        }
                }
                // With publish folder "Pub" and terminal "T1", the path is "Pub\T1\" without the
                // separate-folder setting and "Pub\T1\T1\" with it.
                string folderName = String.Format("{0}\\{1}", PublishPluginSettings.ConfigPublishFolder,
                    (subfolderid ? terminalID + '\\' : ""));
                string filePath = folderName + terminalID + '\\';

                string parametersFileName = GetParametersFileName(terminalNodeSchema, filePath, terminalID);
                // An existing archive is searched for the entry by name, ignoring case; a missing
                // entry falls through to false.
                if (File.Exists(parametersFileName))
                {
                    using (ZipFile zipFile = new ZipFile(parametersFileName))
                    {
                        int index = zipFile.FindEntry(Path.GetFileName(fileName), true);
                        if (index != -1)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // Returning null lets the caller tell a missing archive apart from an archive
                    // that lacks the license.
                    return null;
                }
            }
            else
            {
                string filenNameOnDisk = BelveLixPluginSettings.LicenseFolder + "\\" + fileName;
                if (File.Exists(filenNameOnDisk))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For a node with a non-empty value, builds a tag one byte longer than the given one,
        /// increases the counter in bytes 2 to 5 by one, inserts a type code at byte 6, and passes
        /// the result to the base implementation. Any other node passes the tag unchanged. The tag
        /// must be at least six bytes long.
        /// </summary>
        public override void AppendTag(XmlNodeCM node, List<byte> tags, byte[] tag)
        {
            // В зависимости от типа ноды нужно создать различные типы бер-тегов.
            // Считаем, что в параметрах терминала могут быть только: строки, числовые значения.
            // Даты, константы и т.д. отсутствуют.
            XmlNodeCM parameterNode = (!String.IsNullOrEmpty(node.Value)) ? node : null;
            if (parameterNode != null && !String.IsNullOrEmpty(parameterNode.Value))
            {
                // счетчик нужно увеличивать для того, чтобы не было однотипных тегов (записанных несколько раз).
                byte[] newTag = new byte[tag.Length + 1];
                // Bytes 0 and 1 are copied unchanged; bytes 2 to 5 are rewritten below, and the
                // rest of the old tag moves one place to the right.
                Array.Copy(tag, 0, newTag, 0, 2);
                //прибавление к счетчику - счетчик бергтегов                 
                int count = (tag[2] << 24) + (tag[3] << 16) + (tag[4] << 8) + tag[5];
                count += 1;
                newTag[2] = (byte)((count >> 24) & 0xFF);
                newTag[3] = (byte)((count >> 16) & 0xFF);
                newTag[4] = (byte)((count >> 8) & 0xFF);
                newTag[5] = (byte)(count & 0xFF);

                XmlAttributeCM typeAttribute = parameterNode.GetAttributeNode("Type");
                // The Type attribute is lowercased, so "String" and "string" are treated alike; a
                // missing attribute leaves type null and falls to the default case.
                string type = (typeAttribute != null) ? typeAttribute.Value.ToLower() : null;
                XmlAttributeCM typePresentBCDmode = parameterNode.GetAttributeNode(SchemeAttributes.GetShortName("Lanlara:IsBCD"));
                // The BCD flag counts only when its attribute value is "true" in any case.
                bool typePresentBCD = (typePresentBCDmode != null) && (typePresentBCDmode.Value.ToLower() == "true");
                switch (type)
                {
                    case "string": newTag[6] = (byte)xClassDescr.xHostBatch.STRING; break;
                    case "long": newTag[6] = (byte)xClassDescr.xHostBatch.UINT64; break;
                    case "ulong": newTag[6] = (byte)xClassDescr.xHostBatch.UINT64; break;
                    case "short": newTag[6] = (byte)xClassDescr.xHostBatch.INT16; break;
                    case "ushort": newTag[6] = (byte)xClassDescr.xHostBatch.INT16; break;
                    // int and uint map to the same 64-bit code as long, and short and ushort share
                    // the 16-bit code, so signedness is not encoded; datetime and unknown types
                    // are written as strings.
                    case "int": newTag[6] = (byte)xClassDescr.xHostBatch.UINT64; break;
                    case "uint": newTag[6] = (byte)xClassDescr.xHostBatch.UINT64; break;
                    case "byte": newTag[6] = (byte)xClassDescr.xHostBatch.UINT8; break;
                    case "datetime": newTag[6] = (byte)xClassDescr.xHostBatch.STRING; break;
                    case "bool": newTag[6] = (byte)xClassDescr.xHostBatch.UINT8; break;
                    case "double": newTag[6] = (byte)xClassDescr.xHostBatch.DOUBLE; break;
                    default: newTag[6] = (byte)xClassDescr.xHostBatch.STRING; break;
                }
                // BCD overrides whatever type code the switch chose.
                if (typePresentBCD == true)
                {
                    newTag[6] = (byte)xClassDescr.xHostBatch.BCD;
                }

                // Copies the rest of the old tag from index 6 to index 7; with a six-byte tag
                // nothing is copied and the type code is the last byte.
                Array.Copy(tag, 6, newTag, 7, tag.Length - 6);
                base.AppendTag(node, tags, newTag);
            }
            else
            {
                // Nodes without a value keep the original tag, and its counter is not advanced.
                base.AppendTag(node, tags, tag);
            }
        }
    }
}
